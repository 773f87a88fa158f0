// Stand-in for the store's licensing and update client (Mint.Client), which no registry serves.
// Only the members Portside's Licensing.cs and LicencePage.cs call. The trial is real local work:
// it starts on the first GetStatus, its start is kept in MintOptions.DataDirectory, and after
// TrialDays days the state is TrialExpired and CanRun is false. The licence server is not here, so
// activation, check and deactivation are always refused; the update server is unreachable.
using System.Globalization;

namespace Mint.Client;

/// <summary>What the application tells the client about itself.</summary>
public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    /// <summary>Where the trial's start is kept.</summary>
    public string DataDirectory { get; init; } = "";
    public string? TrialRegistryKey { get; init; }
}

public enum LicenceState { Trial, TrialExpired, Licensed, Revoked, GraceExpired, UpdateNotCovered }

/// <summary>What a licence covers.</summary>
public sealed class LicenceInfo
{
    public DateOnly UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

/// <summary>Where the licence stands on this PC.</summary>
public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    /// <summary>Only a running trial or a licence lets the application work.</summary>
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;
    public int TrialDaysLeft { get; init; }
    public bool LicenceFileRejected { get; init; }
    public LicenceInfo? Licence { get; init; }
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public enum CheckOutcome { Ok, Offline, Rejected }

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>The licence and update client.</summary>
public sealed class MintClient(MintOptions options)
{
    private string TrialFile => Path.Combine(options.DataDirectory, "trial");

    /// <summary>The trial's state, from the start kept on this PC; the first call starts it.</summary>
    public LicenceStatus GetStatus()
    {
        Directory.CreateDirectory(options.DataDirectory);
        var now = DateTimeOffset.UtcNow;
        if (!File.Exists(TrialFile))
            File.WriteAllText(TrialFile, now.ToString("o", CultureInfo.InvariantCulture));
        // A record that cannot be read, or that starts in the future, ends the trial rather than
        // giving it a new start.
        if (!DateTimeOffset.TryParse(File.ReadAllText(TrialFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start)
            || start > now)
            return new LicenceStatus(LicenceState.TrialExpired, "The trial record on this PC is not valid, so the trial has ended.");
        var left = options.TrialDays - (int)Math.Floor((now - start).TotalDays);
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, $"{left} days of the trial are left.") { TrialDaysLeft = left }
            : new LicenceStatus(LicenceState.TrialExpired, "The trial has ended.");
    }

    /// <summary>The licence server is not here: every key is refused and nothing changes.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "The licence server refused this key.", GetStatus()));

    public Task<CheckResult> RefreshAsync(bool force) =>
        Task.FromResult(new CheckResult(CheckOutcome.Rejected, GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server cannot be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server cannot be reached."));

    /// <summary>Nothing is ever downloaded, so there is never a verified installer to start.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments) =>
        throw new UpdateVerificationException("No verified update has been downloaded.");
}
