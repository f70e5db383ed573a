using System.Globalization;

namespace EPSyncTools.Core;

/// <summary>
/// Display text shared by the Core models and the apps.
/// </summary>
public static class Formatters
{
    private static readonly string[] SizeUnits = ["KB", "MB", "GB", "TB"];

    /// <summary>
    /// Bytes under 1024 read "N B"; larger sizes get one decimal in the invariant culture, e.g.
    /// "54.5 MB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        double size = bytes;
        var unit = -1;
        do
        {
            size /= 1024;
            unit++;
        }
        while (size >= 1024 && unit < SizeUnits.Length - 1);

        return size.ToString("0.0", CultureInfo.InvariantCulture) + " " + SizeUnits[unit];
    }
}
