/*
 * A tag helper that renders its value attribute as content. When a text attribute is given, it
 * wraps each case-insensitive occurrence of that text in a yellow span. Matching runs on
 * lowercased copies, while the pieces shown are cut from the original value, so the original
 * casing is kept. With empty text or no match, the value is written as plain encoded content.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Korzh.EasyQuery.AspNetCore
{
    [HtmlTargetElement("eq-highlight-text")]
    public class HighlightSelectedTextTagHelper : TagHelper
    {
        [HtmlAttributeName("value")]
        public string Value { get; set; }

        [HtmlAttributeName("text")]
        public string Text { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            output.TagName = "eq-highlight-text";
			output.TagMode = TagMode.StartTagAndEndTag;

            if (!string.IsNullOrEmpty(Text))
            {
                if (Value.ToLower().IndexOf(Text.ToLower()) >= 0)
                {
                    var result = new System.Text.StringBuilder();
                    int cur = 0;
                    var pos = new System.Collections.Generic.List<int>();

                    // Collects match start positions from left to right without overlap. For value
                    // "Abcab" and text "ab", matches are found at 0 and 3, cur moves to 2 and then
                    // 5, and the loop ends.
                    do
                    {
                        int crText = Value.ToLower().IndexOf(Text.ToLower(), cur);
                        if (crText >= 0)
                        {
                            pos.Add(crText);
                            cur = crText + Text.Length;
                        }
                        else
                        {
                            // After the last match IndexOf keeps failing, so cur steps forward one
                            // character at a time until it reaches the end.
                            cur++;
                        }
                    }
                    while (cur < Value.Length);

                    // Output is the encoded prefix, then each highlighted match followed by the
                    // encoded gap to the next match or to the tail. For "Abcab" that gives
                    // span(Ab), c, span(ab).
                    for (int j = 0; j < pos.Count; j++)
                    {
                        if (j == 0)
                        {
                            result.Append(System.Net.WebUtility.HtmlEncode(Value.Substring(0, pos[j])));
                        }

                        result.AppendFormat("<span style='background-color: yellow'>{0}</span>", System.Net.WebUtility.HtmlEncode(Value.Substring(pos[j], Text.Length)));

                        if (j < pos.Count - 1)
                        {
                            result.Append(System.Net.WebUtility.HtmlEncode(Value.Substring(pos[j] + Text.Length, pos[j + 1] - (pos[j] + Text.Length))));
                        }
                        else
                        {
                            result.Append(System.Net.WebUtility.HtmlEncode(Value.Substring(pos[j] + Text.Length)));
                        }
                    }

                    // SetHtmlContent writes the string unencoded, which is why every piece of
                    // Value was HTML-encoded above.
                    output.PreContent.SetHtmlContent(result.ToString());
                }
                else
                {
                    output.PreContent.SetContent(Value);
                }
            }
            else
            {
                output.PreContent.SetContent(Value);
            }
        }
    }
}
