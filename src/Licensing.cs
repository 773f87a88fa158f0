/*
 * Holds the app's licence settings and a cached licence status, backed by a MintClient that is
 * created on first use. Status is re-read from the client at most once a minute. Set replaces the
 * status directly and raises Changed, while Reload does not raise it. Every status passes through
 * Guard, which keeps marks in the current user's registry so that an ended trial stays ended and a
 * clock moved back more than a day ends the trial. ShortLabel turns a status into the short text
 * the UI shows.
 */
using Mint.Client;
using Portside.Core;
namespace Portside;
public static class Licensing
{
    public const string LiveServer = "https://vendor.example";
    public const string Product = "portside";
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;
    public static readonly DateOnly ReleasedOn = new(2026, 10, 10);
    public static string StoreUrl => "https://vendor.example/p/portside";
    public static string ManageUrl => "https://vendor.example/licence";
    public static string Version { get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; } }
    const bool Dev = false;
    public const string ServerUrl = LiveServer;
    public static event Action? Changed;
    static MintClient? _client;
    static LicenceStatus _status = new(LicenceState.Trial, "");
    static long _statusAt;
    private static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    private static string MarkKey => $@"Software\Mint\{Product}";

    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>
    /// Created on first access and then reused; the options tie the client to this product,
    /// version, signing keys, trial length and licence data folder.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = LiveServer, Product = Product, AppVersion = Version, ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey, ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays, DataDirectory = Paths.LicenceDir, TrialRegistryKey = null
    });

    public static LicenceStatus Status
    {
        get
        {
            // TickCount64 counts milliseconds, so a status older than 60 seconds is re-read before
            // it is returned.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    public static bool Full => Status.CanRun && !Paths.DevExpired;

    public static void Reload()
    {
        // The timestamp is set before the call, so a failing GetStatus keeps the previous status
        // and is not retried for another minute.
        _statusAt = Environment.TickCount64;
        try { _status = Guard(Client.GetStatus()); }
        catch (Exception e) { Log.Write("Licence: " + e.Message); }
    }

    public static void Set(LicenceStatus status)
    {
        _status = Guard(status); _statusAt = Environment.TickCount64; Changed?.Invoke();
    }

    /// A fresh trial clock cannot be set backwards to extend the trial.
    private static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it is missing, so a first run starts
            // with no marks.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkKey);
            long now = Clock().ToUnixTimeSeconds();
            // Seen is a high-water mark in UNIX seconds that is only ever raised below; a missing
            // or non-QWORD value counts as zero.
            long seen = key!.GetValue("Seen") is long v ? v : 0;
            bool ended = key.GetValue("TrialEnded") != null;
            // Once a trial is reported expired, the TrialEnded mark makes every later Trial status
            // expire too.
            if (s.State == LicenceState.TrialExpired && !ended) key.SetValue("TrialEnded", 1, Microsoft.Win32.RegistryValueKind.DWord);
            if (now > seen) key.SetValue("Seen", now, Microsoft.Win32.RegistryValueKind.QWord);
            // Only Trial states are overridden; licensed and other states pass through after the
            // marks are updated.
            if (s.State != LicenceState.Trial) return s;
            if (ended) return new LicenceStatus(LicenceState.TrialExpired, "The trial has ended.")
            { LicenceFileRejected = s.LicenceFileRejected };
            // One day of drift is allowed. With Seen at 1,000,000 and now at 900,000 the gap is
            // 100,000 seconds, which is over 86,400, so the trial ends.
            if (seen - now > 86400) return new LicenceStatus(LicenceState.TrialExpired,
                "The PC's clock is set earlier than the last time Portside ran, so the trial cannot continue. " +
                "Correct the clock, or enter a licence key.")
            { LicenceFileRejected = s.LicenceFileRejected };
        }
        catch (Exception e) { Log.Write("Licence marks: " + e.Message); }
        // Registry errors are logged, and the status is then returned unchanged.
        return s;
    }

    /// <summary>
    /// Trial text uses the singular only for exactly one day; states not listed fall back to the
    /// enum name.
    /// </summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.GraceExpired => "Licence needs a check",
        LicenceState.UpdateNotCovered => "Version not covered",
        _ => s.State.ToString()
    };
}
