/*
 * Checks the trial as Licensing reports it: a fresh record runs in full for 14 days and survives a
 * refused activation, while one started 15 days ago has ended.
 */
using System.Globalization;
using Portside;
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class LicenceTests
{
    // Licensing keeps one client, made for the data folder in use when it is first asked.
    private static readonly string Data = Directory.CreateTempSubdirectory("portside-licence-").FullName;

    private static string TrialFile => Path.Combine(Data, "licence", "trial");

    public LicenceTests()
    {
        // xUnit makes a new instance for each test, so the data folder is set again before every
        // test.
        Paths.DataDir = Data;
        Directory.CreateDirectory(Path.GetDirectoryName(TrialFile)!);
    }

    [Fact]
    public async Task A_fresh_trial_runs_in_full_and_an_activation_is_refused()
    {
        File.Delete(TrialFile);
        Licensing.Reload();
        Assert.True(Licensing.Full);
        // With no whole day elapsed, left is TrialDays minus 0, so a 14-day trial shows 14.
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(Licensing.Status));

        var result = await Licensing.Client.ActivateAsync("AAAA-BBBB-CCCC-DDDD");
        Licensing.Set(result.Status);

        Assert.False(result.Success);
        Assert.NotEqual("", result.Message);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(Licensing.Status));
    }

    [Fact]
    public void A_trial_started_more_than_14_days_ago_has_ended()
    {
        // 15 whole days elapsed against 14 leaves -1, which is not above 0, so the state is
        // TrialExpired.
        File.WriteAllText(TrialFile, DateTimeOffset.UtcNow.AddDays(-15).ToString("o", CultureInfo.InvariantCulture));

        Licensing.Reload();

        Assert.False(Licensing.Full);
        Assert.Equal("Trial ended", Licensing.ShortLabel(Licensing.Status));
    }
}
