using System.Globalization;

namespace Portside.Core;

/// <summary>Times and sizes as the store keeps them (Unix milliseconds, bytes) and as the screens say them.</summary>
public static class Fmt
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>A UTC time converts as it is; a local or unspecified one is taken as this PC's local time.</summary>
    public static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();

    public static string Date(long ms) => Local(ms).ToString("d MMM yyyy");
    public static string When(long ms) => Local(ms).ToString("d MMM yyyy, HH:mm");
    public static string WhenSec(long ms) => Local(ms).ToString("d MMM yyyy, HH:mm:ss");

    /// <summary>A short duration: "45 s", "12 min", "3 h 05 min", "2 days 4 h".</summary>
    public static string Span(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        if (t.TotalMinutes < 1) return $"{t.Seconds} s";
        if (t.TotalHours < 1) return $"{t.Minutes} min";
        if (t.TotalDays < 1) return $"{t.Hours} h {t.Minutes:00} min";
        return $"{t.Days} {(t.Days == 1 ? "day" : "days")} {t.Hours} h";
    }

    /// <summary>Bytes in 1024 steps: "512 B", "14.9 GB".</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double v = bytes;
        int u = 0;
        while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return (u == 0 ? bytes.ToString(CultureInfo.CurrentCulture) : v.ToString("0.#", CultureInfo.CurrentCulture)) + " " + units[u];
    }

    /// <summary>What happened to the free space between two readings.</summary>
    public static string Delta(long freeBefore, long freeAfter) =>
        freeBefore == freeAfter ? "no change"
        : freeAfter < freeBefore ? Size(freeBefore - freeAfter) + " used"
        : Size(freeAfter - freeBefore) + " freed";
}
