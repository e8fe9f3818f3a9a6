using System.Globalization;
using System.Text.RegularExpressions;

namespace Mural.Core;

/// <summary>Small readings and writings of text the settings are kept in.</summary>
public static class Text
{
    /// <summary>"#1A2B3C" as its red, green and blue; anything else gives the fallback's.</summary>
    public static (byte R, byte G, byte B) Colour(string hex, string fallback = "#000000")
    {
        if (!IsColour(hex)) hex = fallback;
        var v = Convert.ToInt32(hex.Trim().TrimStart('#'), 16);
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>Six hex digits, with or without the #, spaces around allowed.</summary>
    public static bool IsColour(string text)
        => text != null && Regex.IsMatch(text.Trim(), "^#?[0-9A-Fa-f]{6}$");

    /// <summary>
    /// Whether a whole name matches any of the patterns, separated by ; or new lines: * stands for
    /// anything, ? for one character, and case is ignored.
    /// </summary>
    public static bool MatchesAny(string name, string patterns)
        => patterns.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(p => Regex.IsMatch(name, "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));

    /// <summary>A number of minutes in the largest whole unit: "15 minutes", "2 hours", "1 week".</summary>
    public static string Span(int minutes)
    {
        var (n, unit) = minutes % 10080 == 0 ? (minutes / 10080, "week")
            : minutes % 1440 == 0 ? (minutes / 1440, "day")
            : minutes % 60 == 0 ? (minutes / 60, "hour")
            : (minutes, "minute");
        return n == 1 ? $"1 {unit}" : $"{n} {unit}s";
    }

    /// <summary>"7:5" or "07:05" as a time of day; hours 0–23 and minutes 0–59, else false.</summary>
    public static bool TryTime(string text, out TimeSpan time)
    {
        time = default;
        var parts = (text ?? "").Trim().Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || h > 23 || m > 59) return false;
        time = new TimeSpan(h, m, 0);
        return true;
    }
}
