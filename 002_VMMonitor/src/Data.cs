/*
 * Reads the program's version string and an integer release code from the assembly, parses JSON
 * text into a string-keyed dictionary, and reads single entries from it as invariant-culture
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace VMMonitor
{
internal static class Data
{
    public static string DirectoryPath => Edition.DesktopProfile;
    public static readonly string Version = typeof(Data).Assembly.GetName().Version.ToString(3);
    /// <summary>
    /// Throws at type initialisation unless exactly one "ReleaseCode" metadata attribute exists and
    /// its value parses as an integer.
    /// </summary>
    public static readonly int VersionCode = int.Parse(typeof(Data).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).Cast<System.Reflection.AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "ReleaseCode").Value, CultureInfo.InvariantCulture);

    public static Dictionary<string, object> Parse(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    public static string L(this Dictionary<string, object> value, string name, string fallback = "")
    {
        object found;
        // Returns fallback for a null dictionary, a missing key or a null value.
        return value != null && value.TryGetValue(name, out found) && found != null ? Convert.ToString(found, CultureInfo.InvariantCulture) : fallback;
    }
}
}
