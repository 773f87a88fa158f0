namespace Portside.Core;

/// <summary>
/// Settings the user chose: which alerts to show, the quiet hours and the theme.
/// </summary>
public sealed class Settings
{
    public bool AlertNew { get; set; } = true;
    public bool AlertSecurity { get; set; } = true;
    public bool AlertLockedStorage { get; set; } = true;
    public bool AlertDisconnect { get; set; } = true;
    public bool AlertNearlyFull { get; set; } = true;
    /// <summary>Percent of a volume's capacity that is in use.</summary>
    public int NearlyFullPercent { get; set; } = 90;
    /// <summary>
    /// Quiet hours.
    /// An event inside this window is marked rather than hidden,
    /// so the quiet of a night when nothing should be connected
    /// is what makes the marked event worth seeing.
    /// </summary>
    public int QuietFrom { get; set; } = 0; // 0–24; From equal to To means quiet hours are off.
    public int QuietTo { get; set; } = 6;
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";

    /// <summary>Whether a local hour falls inside the quiet window.</summary>
    public bool Unusual(long ts)
    {
        // From equal to To turns quiet hours off, including 0 and 24 together.
        if (QuietFrom == QuietTo) return false;
        int hour = Fmt.Local(ts).Hour;
        // When From is greater than To the window wraps past midnight: from 22 to 6 covers 22:00
        // to 05:59.
        return QuietFrom < QuietTo
            ? hour >= QuietFrom && hour < QuietTo
            : hour >= QuietFrom || hour < QuietTo;
    }
}
