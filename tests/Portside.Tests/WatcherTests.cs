/*
 * Runs the Watcher on its own thread against a device tree built with Machine, and checks its
 * first start, live arrivals and unplugs, a later start that reconciles sessions from saved
 * stamps, and ejects with a veto. Running starts the thread and waits for Watcher.Ready, Until
 * polls for a condition, and Dispose stops the thread and clears the static lock flag so the next
 * test starts unlocked.
 */
using System.Diagnostics;
using Portside.Core;
using Xunit;

namespace Portside.Tests;

/// <summary>The watcher on its own thread, as the program runs it, until the test ends.</summary>
public sealed class Running : IDisposable
{
    public readonly Watcher Watch = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;

    public Running(Db db)
    {
        // Run gets the token, so Dispose can end it by cancelling and then join the thread.
        _thread = new Thread(() => Watch.Run(db, _stop.Token));
        _thread.Start();
        Until(() => Watcher.Ready);
    }

    public static void Until(Func<bool> done, int ms = 10_000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test instead of hanging once ms has passed, checking every 50 ms.
            Assert.True(clock.ElapsedMilliseconds < ms, "Timed out waiting for the watcher.");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Drains the alert queue, so each call returns only the alerts raised since the last call.
    /// </summary>
    public List<Alert> Alerts()
    {
        var list = new List<Alert>();
        while (Watch.Alerts.TryDequeue(out var a)) list.Add(a);
        return list;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _thread.Join();
        Watcher.Locked = false;
    }
}

public sealed class WatcherTests
{
    private static DateTime Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

    /// <summary>
    /// The window runs to a minute past now so a just-opened session is included; Single fails if
    /// the device has none or several.
    /// </summary>
    private static Session SessionOf(Db db, string key) => db.Sessions(0, Fmt.Now + 60_000, db.DeviceByKey(key)!.Id).Single();

    [Fact]
    public void First_start_imports_the_remembered_devices_and_opens_the_attached_ones_quietly()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        var arrived = Fmt.Now - 3_600_000;
        // Absent, with only an install date: it is expected to become one import and no session.
        Machine.Usb(hub, "VID_0781&PID_5581", "OLD1", 1, false, (Native.KeyFirstInstallDate, Utc(arrived - 86_400_000)));
        Machine.Keyboard(Machine.Usb(hub, "VID_046D&PID_C31C", "KB1", 2, true, (Native.KeyLastArrivalDate, Utc(arrived))));

        using var run = new Running(t.Db);

        Assert.Single(t.Db.Imports(t.Db.DeviceByKey("0781:5581:OLD1")!.Id));
        var s = SessionOf(t.Db, "046D:C31C:KB1");
        // The session opens at Windows' last arrival time, marked windows, and stays open, with no
        // flag or alert on a first start.
        Assert.Equal((arrived, "windows", (long?)null), (s.ConnectTs, s.ConnectSrc, s.DisconnectTs));
        Assert.Single(Watcher.Connected);
        Assert.Empty(t.Db.Flags());
        Assert.Empty(run.Alerts());
    }

    [Fact]
    public void Live_arrivals_are_flagged_and_alerted_and_an_unplug_closes_the_session()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        var hour = DateTime.Now.Hour;
        // Quiet hours run from now to two hours on, wrapping: at hour 23 this is 23 to 1, so the
        // arrival falls inside them.
        t.Db.SaveSettings(new Settings { QuietFrom = hour, QuietTo = (hour + 2) % 24 });
        using var run = new Running(t.Db);
        // Devices Windows has never seen: they join the tree only now.
        var keyboard = Machine.Usb(hub, "VID_046D&PID_C31C", "KB1", 1, false);
        Machine.Keyboard(keyboard);
        var stick = Machine.Usb(hub, "VID_0781&PID_5581", "4C53", 2, false, (Native.KeyService, "USBSTOR"));
        Machine.Keyboard(stick);
        var plain = Machine.Usb(hub, "VID_FFFE&PID_0001", "P1", 3, false, (Native.KeyDeviceDesc, "Gadget"));

        // A new keyboard while the PC is locked, inside the quiet hours.
        Watcher.Locked = true;
        Machine.Plug(keyboard, true);
        Running.Until(() => t.Db.OpenSessions().Count == 1);
        var s = SessionOf(t.Db, "046D:C31C:KB1");
        Assert.Equal(("live", true), (s.ConnectSrc, s.Locked));
        // One arrival raises three flags but only a single security alert with actions.
        Assert.Equal([FlagKind.Locked, FlagKind.NewKeyboard, FlagKind.Unusual], t.Db.Flags().Select(f => f.Kind).Order());
        var alert = Assert.Single(run.Alerts());
        Assert.Equal(("security", true), (alert.Type, alert.Actions));

        // A storage stick that also types.
        Watcher.Locked = false;
        // Equal from and to turns quiet hours off, so the stick adds no Unusual flag.
        t.Db.SaveSettings(new Settings { QuietFrom = 0, QuietTo = 0 });
        Machine.Plug(stick, true);
        Running.Until(() => t.Db.OpenSessions().Count == 2);
        // A device with the USBSTOR service and a keyboard child is flagged as a storage keyboard,
        // the first flag listed.
        Assert.Equal(FlagKind.StorageKeyboard, t.Db.Flags()[0].Kind);
        Assert.Equal("Security notice: storage device acting as a keyboard", Assert.Single(run.Alerts()).Title);

        // A plain new device is announced at its first rescan.
        Machine.Plug(plain, true);
        Running.Until(() => Queued(run, "new") is not null);
        var device = t.Db.DeviceByKey("FFFE:0001:P1")!;
        // Three flags for the keyboard plus one for the stick: the plain device adds only a new
        // alert.
        Assert.Equal(4, t.Db.Flags().Count);

        // Unplugged, with its disconnect alert on.
        t.Db.SetAlertDisconnect(device.Id, true);
        Machine.Plug(plain, false);
        Running.Until(() => t.Db.OpenSessions().Count == 2);
        Assert.Equal("live", SessionOf(t.Db, "FFFE:0001:P1").DisconnectSrc);
        Running.Until(() => Queued(run, "disconnect") is not null);
    }

    /// <summary>
    /// Peeks at the queue without removing alerts, unlike Running.Alerts.
    /// </summary>
    private static Alert? Queued(Running run, string type) => run.Watch.Alerts.FirstOrDefault(a => a.Type == type);

    [Fact]
    public void A_later_start_closes_what_went_and_opens_what_came_at_windows_times()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        var now = Fmt.Now;
        var alive = now - 2 * 3_600_000;
        t.Db.SetState("baseline", new Watcher.Stamp { Ts = now - 86_400_000 });
        t.Db.SetState("alive", new Watcher.Stamp { Ts = alive });
        // Quiet hours around now: a device found already attached is not judged for the hour.
        var hour = DateTime.Now.Hour;
        // From an hour before now to two hours after: at hour 0 this is 23 to 2.
        t.Db.SaveSettings(new Settings { QuietFrom = (hour + 23) % 24, QuietTo = (hour + 2) % 24 });
        long Open(string vidPid, string serial)
        {
            // For VID_0781&PID_5581, [4..8] gives 0781 and [13..] gives 5581.
            var info = TempData.Info(vidPid[4..8], vidPid[13..], serial, "storage");
            var device = t.Db.SaveDevice(info, now - 3 * 3_600_000).Device;
            return t.Db.OpenSession(new Session { DeviceId = device.Id, InstanceId = info.InstanceId, ConnectTs = now - 3 * 3_600_000 });
        }
        var removed = now - 3_600_000;
        var withRecord = Open("VID_0781&PID_5581", "A1");
        Machine.Usb(hub, "VID_0781&PID_5581", "A1", 1, false, (Native.KeyLastRemovalDate, Utc(removed)));
        var without = Open("VID_0781&PID_5582", "B1");
        var arrived = now - 1_800_000;
        Machine.Usb(hub, "VID_FFFE&PID_0001", "C1", 2, true, (Native.KeyLastArrivalDate, Utc(arrived)));

        using var run = new Running(t.Db);

        // A1 is in the tree with a removal date, so its session closes then; B1 is absent from the
        // tree, so it closes at the alive stamp as an estimate.
        Assert.Equal((removed, "windows"), (t.Db.SessionById(withRecord)!.DisconnectTs, t.Db.SessionById(withRecord)!.DisconnectSrc));
        Assert.Equal((alive, "estimate"), (t.Db.SessionById(without)!.DisconnectTs, t.Db.SessionById(without)!.DisconnectSrc));
        var s = SessionOf(t.Db, "FFFE:0001:C1");
        Assert.Equal((arrived, "windows"), (s.ConnectTs, s.ConnectSrc));
        Assert.Empty(t.Db.Flags());
    }

    [Fact]
    public void Eject_closes_the_session_as_ejected_and_a_veto_is_explained()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        Machine.Usb(hub, "VID_0781&PID_5581", "4C53", 1, true, (Native.KeyService, "USBSTOR"), (Native.KeyBusReportedDesc, "Ultra"));
        var held = Machine.Usb(hub, "VID_0781&PID_5582", "9F00", 2, true, (Native.KeyService, "USBSTOR"));
        // The veto on the second stick names the program holding it, which the refusal message
        // repeats.
        Machine.stub_veto(held, 3, "notepad.exe");
        using var run = new Running(t.Db);

        var (ok, message) = run.Watch.Eject(@"USB\VID_0781&PID_5581\4C53");

        Assert.True(ok);
        Assert.Equal("Ultra can now be unplugged.", message);
        // The ejected stick's session closes with source eject, leaving the held one open.
        Running.Until(() => t.Db.OpenSessions().Count == 1);
        Assert.Equal("eject", SessionOf(t.Db, "0781:5581:4C53").DisconnectSrc);

        var (refused, why) = run.Watch.Eject(@"USB\VID_0781&PID_5582\9F00");
        Assert.False(refused);
        Assert.Equal("Windows would not eject it: notepad.exe is holding it open. Close that program and try again.", why);
    }
}
