/*
 * Reads the assembly's file version once, in the static constructor, and exposes it both as a
 * string and as three integers. A missing part keeps its 5.0.0 default, and a part that is not a
 * number becomes 0.
 */
using System.Reflection;

namespace Korzh.EasyQuery
{
  public static class EqVersionInfo
  {
    static string _versionStr = "5.0.0";
    static int majorVerNum = 5;
    static int minorVerNum = 0;
    static int updateVerNum = 0;
    
    static EqVersionInfo()
    {
      _versionStr = typeof(EqVersionInfo).GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

      // Only the first three dot-separated parts are parsed, so "1.2" gives 1, 2 and an update
      // number of 0.
      string[] parts = _versionStr.Split('.');
      if (parts.Length > 0)
        int.TryParse(parts[0], out majorVerNum);
      if (parts.Length > 1)
        int.TryParse(parts[1], out minorVerNum);
      if (parts.Length > 2)
        int.TryParse(parts[2], out updateVerNum);
    }

    public static string Version => _versionStr;

    public static int MajorNum => majorVerNum;

    public static int MinorNum => minorVerNum;

    public static int UpdateNum => updateVerNum;

  }
}
