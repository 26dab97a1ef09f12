using System.Text;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Splits an expression into tokens: words, quoted strings and delimiters. Each delimiter
    /// (white space included) is a token of its own. With delimiters given, only those break the
    /// text and quotes are read only when quote characters are given too.
    /// </summary>
    public class StringTokenizer
    {
        public enum TokenType
        {
            Delim,
            Word,
            DoubleQuotedString,
            LiteralString,
            SquareString,
            BackQuotedString
        }

        private const string DefaultDelims = " \t\r\n.,;()=<>+-*/!%&|^~:?{}@";

        private readonly string _text;
        private readonly string _delims;
        private readonly string _quotes;
        private int _pos;

        public StringTokenizer(string text) : this(new StringBuilder(text ?? ""), null, "\"'")
        {
        }

        public StringTokenizer(StringBuilder text, string delims) : this(text, delims, "")
        {
        }

        public StringTokenizer(StringBuilder text, string delims, string quotes)
        {
            _text = text.ToString();
            _delims = delims;
            _quotes = quotes ?? "";
        }

        /// <summary>
        /// Reads '[name]' and '`name`' as quoted names (in the default mode).
        /// </summary>
        public bool ProcessAIdents { get; set; }

        /// <summary>The current token as written (with its quotes).</summary>
        public string FullToken { get; private set; }

        public TokenType TokType { get; private set; }

        /// <summary>The kind of the current token; delimiters break words.</summary>
        public TokenType LastBreak => TokType;

        /// <summary>The position of the current token in the text.</summary>
        public int TokenStart { get; private set; }

        public string FirstToken()
        {
            _pos = 0;
            return NextToken();
        }

        /// <summary>
        /// Returns the next token (a quoted string without its quotes), or null at the end.
        /// </summary>
        public string NextToken()
        {
            if (_pos >= _text.Length)
            {
                FullToken = null;
                return null;
            }

            TokenStart = _pos;
            char c = _text[_pos];
            char closing = '\0';
            if (_quotes.IndexOf(c) >= 0)
            {
                closing = c;
                TokType = c == '"' ? TokenType.DoubleQuotedString : TokenType.LiteralString;
            }
            else if (ProcessAIdents && _delims == null && (c == '[' || c == '`'))
            {
                closing = c == '[' ? ']' : '`';
                TokType = c == '[' ? TokenType.SquareString : TokenType.BackQuotedString;
            }

            if (closing != '\0')
            {
                var sb = new StringBuilder();
                _pos++;
                while (_pos < _text.Length)
                {
                    if (_text[_pos] == closing)
                    {
                        // a doubled closing quote stands for the quote itself
                        if (_pos + 1 < _text.Length && _text[_pos + 1] == closing && closing != ']')
                        {
                            sb.Append(closing);
                            _pos += 2;
                            continue;
                        }
                        _pos++;
                        break;
                    }
                    sb.Append(_text[_pos]);
                    _pos++;
                }
                FullToken = _text.Substring(TokenStart, _pos - TokenStart);
                return sb.ToString();
            }

            if (IsDelim(c))
            {
                _pos++;
                TokType = TokenType.Delim;
                FullToken = c.ToString();
                return FullToken;
            }

            while (_pos < _text.Length && !IsDelim(_text[_pos]) && _quotes.IndexOf(_text[_pos]) < 0)
                _pos++;
            TokType = TokenType.Word;
            FullToken = _text.Substring(TokenStart, _pos - TokenStart);
            return FullToken;
        }

        private bool IsDelim(char c)
        {
            if (_delims != null)
                return _delims.IndexOf(c) >= 0;
            return DefaultDelims.IndexOf(c) >= 0 || (ProcessAIdents && (c == '[' || c == ']' || c == '`'));
        }
    }
}
