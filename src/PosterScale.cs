/*
 * Converts poster scale between the factor a player types and the whole percent stored in the ZDO.
 */
using System;
using System.Globalization;

namespace ValheimGifPosters;

/// ZDO-safe poster scale helpers.  Values are percentages (25–1000).
internal static class PosterScale
{
    internal const int DefaultPercent = 100, MinPercent = 25, MaxPercent = 1000;
    internal static bool IsValid(int percent) => percent >= MinPercent && percent <= MaxPercent;

    /// <summary>
    /// Accepts a comma or point, from 0.25 to 10, with at most two decimals: 1,5 gives 150, while
    /// 0.333 or 12 are rejected and leave 100.
    /// </summary>
    internal static bool TryParse(string text, out int percent)
    {
        percent = DefaultPercent;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string normalized = text.Trim().Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal scale) || scale < .25m || scale > 10 || scale * 100 != Math.Truncate(scale * 100)) return false;
        percent = decimal.ToInt32(scale * 100);
        return true;
    }

    /// <summary>
    /// Old size values 1 and 2 map to 200 and 400 percent; anything else gives 100.
    /// </summary>
    internal static int FromLegacySize(int size) => size == 1 ? 200 : size == 2 ? 400 : DefaultPercent;
    /// <summary>
    /// Example: 125 gives 1.25 and 1000 gives 10; a comma separator from the current culture is
    /// accepted back by TryParse.
    /// </summary>
    internal static string Format(int percent) => (percent / (decimal)DefaultPercent).ToString("0.##", CultureInfo.CurrentCulture);
}
