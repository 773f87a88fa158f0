/*
 * Checks the store's device merge, the session window query, deduplication of imports and flags
 * along with clearing, and settings round trips.
 */
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class StoreTests
{
    [Fact]
    public void A_device_folded_in_again_keeps_its_functions_in_order_and_its_live_name()
    {
        using var t = new TempData();
        var (first, isNew, _) = t.Db.SaveDevice(TempData.Info("0781", "5581", "4C53", "other", "Ultra"), 1000);
        Assert.True(isNew);

        // A second save of the same key, with an older time and an absent device, is expected to
        // merge into the first row and report only the newly added functions.
        var (again, againNew, added) = t.Db.SaveDevice(TempData.Info("0781", "5581", "4C53", "keyboard,storage", "Old name", present: false), 500);

        Assert.False(againNew);
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(["keyboard", "storage"], added);
        var stored = t.Db.DeviceById(first.Id)!;
        // Stored functions put storage before keyboard, the old other is gone, and the name and
        // last-seen keep the values from the present save at 1000.
        Assert.Equal("storage,keyboard", stored.Functions);
        Assert.Equal(Kind.Storage, stored.Kind);
        Assert.Equal("Ultra", stored.Name);
        Assert.Equal(1000, stored.LastSeen);
    }

    [Fact]
    public void Sessions_are_those_that_overlap_the_window()
    {
        using var t = new TempData();
        var d = t.Db.SaveDevice(TempData.Info("046D", "C31C", "", "keyboard"), 0).Device;
        long Open(long from, long? to)
        {
            var id = t.Db.OpenSession(new Session { DeviceId = d.Id, InstanceId = "x", ConnectTs = from });
            if (to is { } end) t.Db.CloseSession(id, end, "live");
            return id;
        }
        // Against the window 300 to 800: 100–200 ends before it, 150–400 overlaps, the open one
        // from 500 overlaps, and 900–950 starts after.
        var before = Open(100, 200);
        var across = Open(150, 400);
        var still = Open(500, null);
        var after = Open(900, 950);

        var ids = t.Db.Sessions(300, 800).Select(s => s.Id).ToList();

        // Overlapping sessions come back latest connect first.
        Assert.Equal([still, across], ids);
        Assert.DoesNotContain(before, ids);
        Assert.DoesNotContain(after, ids);
        Assert.Single(t.Db.OpenSessions());
    }

    [Fact]
    public void An_import_or_a_flag_recorded_twice_is_kept_once_and_flags_come_back()
    {
        using var t = new TempData();
        var d = t.Db.SaveDevice(TempData.Info("0781", "5581", "4C53", "storage"), 0).Device;

        Assert.True(t.Db.AddImport(d.Id, 10, "first_installed", Importer.SrcUsb));
        Assert.False(t.Db.AddImport(d.Id, 10, "first_installed", Importer.SrcUsb));
        Assert.True(t.Db.AddFlag(10, d.Id, 7, FlagKind.Locked, "locked"));
        // A flag for the same device, 7 and kind, differing only in its first argument and text,
        // still counts as a duplicate.
        Assert.False(t.Db.AddFlag(11, d.Id, 7, FlagKind.Locked, "again"));
        Assert.Single(t.Db.Imports(d.Id));

        var flag = Assert.Single(t.Db.Flags());
        // Clearing hides a flag from the default list, cleared: true shows it, and passing false
        // restores it.
        t.Db.ClearFlag(flag.Id);
        Assert.Empty(t.Db.Flags());
        Assert.True(Assert.Single(t.Db.Flags(cleared: true)).Cleared);
        t.Db.ClearFlag(flag.Id, false);
        Assert.Single(t.Db.Flags());
        t.Db.ClearAllFlags();
        Assert.Empty(t.Db.Flags());
    }

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        using var t = new TempData();
        // Before any save the defaults apply, and nearly-full starts at 90 percent.
        Assert.Equal(90, t.Db.LoadSettings().NearlyFullPercent);
        t.Db.SaveSettings(new Settings { AlertNew = false, QuietFrom = 22, QuietTo = 5, Theme = "dark" });

        var s = t.Db.LoadSettings();

        Assert.False(s.AlertNew);
        Assert.Equal((22, 5, "dark"), (s.QuietFrom, s.QuietTo, s.Theme));
    }
}
