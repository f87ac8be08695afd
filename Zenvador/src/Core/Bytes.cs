using System.Globalization;

namespace Zenvador.Core;

/// <summary>The size text every screen shows.</summary>
public static class Bytes
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>In 1024 steps, one decimal below 10 and none from 10 on: "7.0 GB", "86 GB", "900 MB".</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        double value = bytes;
        var unit = 0;
        // A value that would round up to 1024 moves on to the next unit, so 1023.96 MB reads "1.0 GB".
        while (Math.Round(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        var text = Math.Round(value, 1) < 10 ? value.ToString("0.0", CultureInfo.InvariantCulture) : value.ToString("0", CultureInfo.InvariantCulture);
        return text + " " + Units[unit];
    }
}
