/*
 * Small string helpers for case-insensitive comparison, splitting into a key and a value, and
 * number parsing with a fallback.
 */
namespace Korzh.EasyQuery
{
  public static class StringExtensions
  {
    public static int CompareToCI(this string s1, string s2)
    {
      // Compares using the current culture while ignoring case.
      return string.Compare(s1, s2, true);
    }

    public static bool SplitBy(this string s, char sep, out string key, out string val)
    {
      // Every separator splits the string, but only the first two pieces are kept: "a=b=c" split
      // on '=' gives key "a" and val "b". With no separator, key is empty, val is the whole string
      // and the method returns false.
      string[] items = s.Split(sep);
      if (items.Length > 1)
      {
        key = items[0];
        val = items[1];
        return true;
      }
      else
      {
        key = "";
        val = s;
        return false;
      }
    }

    public static int ToInt(this string s, int defValue = 0)
    {
      if (!int.TryParse(s, out int val))
        val = defValue;
      return val;
    }

    public static long ToLong(this string s, long defValue = 0)
    {
      if (!long.TryParse(s, out long val))
        val = defValue;
      return val;
    }
  }
}
