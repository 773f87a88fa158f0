namespace Portside.Core;

using System.Collections.Concurrent;

/// <summary>
/// The service. It registers with the Plug and Play manager, turns arrivals into devices and
/// sessions, samples each one's drive letters once a minute, checks new sessions against the rules and
/// puts anything that fires onto a queue for the notification window to show.
///
/// <para>On its first run it reads what Windows already recorded about past devices.</para>
/// </summary>
public sealed class Watcher
{
    /// <summary>Incremented on every change the window should pick up.</summary>
    public static volatile int Revision;

    /// <summary>True once devices have been read and notices are posted as they happen.</summary>
    public static volatile bool Ready;

    /// <summary>The PC is locked; devices that arrive while it is set are flagged.</summary>
    public static volatile bool Locked;

    /// <summary>What the window shows in place of the list.</summary>
    public static volatile string StatusText = "Starting…";

    /// <summary>Alerts for the window to show as a stack.</summary>
    public readonly ConcurrentQueue<Alert> Alerts = new();

    /// <summary>What is attached now, for the window.</summary>
    public static volatile IReadOnlyList<Attached> Connected = [];

    // Plug and Play notifications arrive on an RPC thread: queue them, and do the reading here.
    private readonly BlockingCollection<Work> _queue = new();
    private readonly Dictionary<string, Live> _live = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(long Due, string Id)> _rescans = [];
    private readonly object _gate = new();
    private readonly List<nint> _registrations = [];

    private Native.NotifyCallback? _device, _volume;
    private Db _db = null!;
    private long _lastTick;

    /// <summary>Runs until the token is cancelled.</summary>
    public void Run(Db db, CancellationToken stop)
    {
        _db = db;
        Log.Write("Watcher started.");
        try
        {
            _device = (_, _, action, data, size) =>
            {
                if (action is >= Native.EventArrival and <= Native.EventRemove)
                    _queue.Add(new Work(action == Native.EventArrival ? "arrive" : "leave",
                        Native.InstanceFromPath(Native.NotifyPath(data, size)), Fmt.Now));
                return 0;
            };
            _volume = (_, _, action, _, _) =>
            {
                if (action == Native.EventArrival)
                    _queue.Add(new Work("volumes", "", Fmt.Now));
                return 0;
            };
            // Devices register as usbccgp interfaces; hubs register as the hubs class.
            _registrations.Add(Native.Register(Native.UsbDeviceInterface, _device));
            _registrations.Add(Native.Register(Native.UsbHubInterface, _device));
            _registrations.Add(Native.Register(Native.VolumeInterface, _volume));

            Baseline();
            Ready = true;
            StatusText = "Watching the USB ports";
            Publish();

            while (!stop.IsCancellationRequested)
            {
                // Wake in time for the next due rescan or the next minute's sample.
                var now = Fmt.Now;
                // The sample is due 60 000 ms after the last one; with a last tick at 100 000 and
                // now at 130 000 the wait is 30 000. A clock that went back makes the wait larger,
                // which is why it is capped at a minute below.
                var wait = Math.Max(0, _lastTick + 60_000 - now);
                lock (_gate)
                    if (_rescans.Count > 0)
                        wait = Math.Min(wait, Math.Max(0, _rescans.Min(r => r.Due) - now));

                Work? work = null;
                // The wait is capped at a minute so the int cast cannot overflow. TryTake returns
                // false on timeout, leaving work null, so a quiet queue still reaches the rescans
                // and the sample.
                try { _queue.TryTake(out work, (int)Math.Min(wait, 60_000), stop); }
                catch (OperationCanceledException) { break; }

                // One failing device or reading is logged and skipped here, so the loop keeps
                // running; only errors outside the loop stop the watcher.
                try
                {
                    if (work is not null)
                        Handle(work);
                    RunDueRescans();
                    if (Fmt.Now - _lastTick >= 60_000)
                        Tick();
                }
                catch (Exception e) { Log.Write("Watcher: " + e); }
            }
        }
        catch (Exception e)
        {
            Log.Write("Watcher stopped by an error: " + e);
            StatusText = "The USB ports could not be watched; see the log file";
        }
        finally
        {
            foreach (var r in _registrations) Native.CM_Unregister_Notification(r);
            _registrations.Clear();
            try { _db.SetState("alive", new Stamp { Ts = Fmt.Now }); } catch { }
            Ready = false;
            Log.Write("Watcher stopped.");
        }
    }

    /// <summary>
    /// Reads what Windows already recorded about past devices (on the first run only), then diffs the
    /// stored open sessions against what is attached now. A session whose device is still attached, and
    /// was not plugged in again since, is kept; every other one is closed at the unplug time Windows
    /// recorded, or else at the time the PC was last seen running. What is attached and not yet known
    /// is opened with the arrival time Windows recorded, or with now.
    /// </summary>
    private void Baseline()
    {
        var first = _db.GetState<Stamp>("baseline") is null;
        if (first)
        {
            StatusText = "Reading what Windows remembers about past devices…";
            try { Importer.Run(_db); }
            catch (Exception e) { Log.Write("Import: " + e); }
        }

        StatusText = "Reading the attached devices…";
        var now = Fmt.Now;
        var alive = _db.GetState<Stamp>("alive")?.Ts ?? 0;

        var current = UsbScan.Present().ToDictionary(p => p.InstanceId, StringComparer.OrdinalIgnoreCase);
        foreach (var s in _db.OpenSessions())
        {
            current.TryGetValue(s.InstanceId, out var info);
            // An arrival recorded after the session opened, and after the PC was last seen running,
            // means the device was unplugged and plugged in again in between.
            if (info is not null && !(info.ArrivalTs is long arrived && arrived > s.ConnectTs + 5_000 && arrived > alive))
            {
                // The stored device is refreshed from the new reading, but the session keeps its
                // original connect time and stays quiet, so nothing is flagged a second time.
                var (device, _, _) = _db.SaveDevice(info, now);
                Merge(s, info);
                _db.UpdateSession(s);
                _live[s.InstanceId] = new Live { Session = s, Device = device, Quiet = true };
                // Removed so that the loop below opens a session only for devices that no stored
                // session accounts for.
                current.Remove(s.InstanceId);
                continue;
            }

            var removal = info?.RemovalTs ?? RemovalDate(s.InstanceId);
            // The recorded unplug time is used only if it is plausible: not before the session
            // opened, not in the future, and no more than a minute before the PC was last seen
            // running. Otherwise it may belong to an earlier attachment.
            if (removal is long removed && removed >= s.ConnectTs && removed <= now && removed >= alive - 60_000)
            {
                // Windows still remembers the unplug time: use that in place of an estimate.
                _db.CloseSession(s.Id, removed, "windows");
                continue;
            }
            // Ended while the service was not running: close it at the time the PC was last seen
            // running, but never before the attachment opened.
            _db.CloseSession(s.Id, Math.Max(alive, s.ConnectTs), "estimate");
        }
        foreach (var info in current.Values)
        {
            // An arrival time in the future is not trusted, and the device is treated as arriving
            // now.
            var recordedArrival = info.ArrivalTs is long arrival && arrival <= now;
            Arrive(info, recordedArrival ? info.ArrivalTs!.Value : now,
                recordedArrival ? "windows" : "estimate", quiet: first);
        }
        // "baseline" is written only after the import and the diff have succeeded, so a run that
        // fails before this point imports again next time.
        _db.SetState("baseline", new Stamp { Ts = now });
        _db.SetState("alive", new Stamp { Ts = now });
        _lastTick = now;
        Log.Write($"Baseline: {_live.Count} USB devices attached" +
                  (first ? "; first run, so none of them is announced." : "."));
    }

    /// <summary>The time Windows recorded for the device's last removal, if it still knows the device.</summary>
    private static long? RemovalDate(string instanceId)
    {
        if (Native.CM_Locate_DevNodeW(out var devInst, instanceId, Native.CM_LOCATE_DEVNODE_PHANTOM) != Native.CR_SUCCESS)
            return null;
        return Native.Date(devInst, Native.KeyLastRemovalDate);
    }

    /// <summary>
    /// Records one attachment. A device can be reported as arrived more than once before its
    /// <c>leave</c>, so an attachment that is already open is not opened twice.
    ///
    /// The device is read again after a few delays as well: until the drivers have finished with it,
    /// its names, roles and volumes may be incomplete.
    /// </summary>
    private void Handle(Work work)
    {
        switch (work.What)
        {
            case "arrive":
            {
                // Arrivals that UsbScan.IsDevice rejects are dropped, such as the hub
                // notifications registered above.
                if (!UsbScan.IsDevice(work.InstanceId)) return;
                lock (_gate)
                    if (_live.ContainsKey(work.InstanceId)) return;

                // Give the drivers a moment to finish enumerating the device before asking them about it.
                var wait = work.Ts + 1200 - Fmt.Now;
                if (wait > 0) Thread.Sleep((int)wait);

                var info = UsbScan.One(work.InstanceId) ?? FromId(work.InstanceId);
                if (info is null) return;
                Arrive(info, work.Ts, "live", quiet: false);
                lock (_gate)
                    foreach (var s in new[] { 4, 10, 30 })
                        _rescans.Add((work.Ts + s * 1000L, work.InstanceId));
                Publish();
                break;
            }
            case "leave":
                Leave(work.InstanceId, work.Ts);
                break;
            case "volumes":
                // A new volume belongs to one of the attached devices: read again those that may carry one.
                lock (_gate)
                    foreach (var (id, l) in _live)
                        if (l.Device.Functions.Contains(Kind.Storage) || l.Device.Kind == Kind.Other)
                            _rescans.Add((work.Ts + 1500, id));
                break;
        }
    }

    /// <summary>A device that cannot be read yet: describe it from its instance id.</summary>
    private static UsbInfo? FromId(string instanceId)
    {
        var parts = instanceId.Split('\\');
        // Only ids of the form A\B\C are described, and the middle part must be at least 17
        // characters because the vid is read at index 4 and the pid at index 13.
        if (parts.Length != 3 || parts[1].Length < 17) return null;
        var vid = parts[1].Substring(4, 4);
        var pid = parts[1].Substring(13, 4);
        // An & as the second character of the last part means the id does not carry a serial.
        var generated = parts[2].Length > 1 && parts[2][1] == '&';
        return new UsbInfo
        {
            InstanceId = instanceId, Vid = vid, Pid = pid,
            HasSerial = !generated, Serial = generated ? "" : parts[2],
            Vendor = UsbIds.Vendor(vid), Name = UsbIds.Product(vid, pid),
            Functions = Kind.Other,
        };
    }

    /// <summary>Stores the device, opens its session and, unless quiet, flags and judges it.</summary>
    private void Arrive(UsbInfo info, long ts, string src, bool quiet)
    {
        var (device, isNew, added) = _db.SaveDevice(info, ts);
        var session = new Session
        {
            DeviceId = device.Id, InstanceId = info.InstanceId, ConnectTs = ts, ConnectSrc = src,
            Port = info.Port, Hub = info.Hub, Speed = info.Speed,
            Locked = src == "live" && Locked, Volumes = info.Volumes,
        };
        session.Id = _db.OpenSession(session);
        // AnnounceNew is set only for a device stored for the first time, and never for a quiet
        // one.
        var live = new Live { Session = session, Device = device, Quiet = quiet, AnnounceNew = isNew && !quiet };
        lock (_gate)
            _live[info.InstanceId] = live;

        Log.Write($"Connected: {device.Display} [{device.Key}] {Kind.Describe(device.Kind, device.Functions, device.Detail)}, {info.Port} on {info.Hub}, {info.Speed}" +
                  (session.Locked ? ", PC locked" : "") +
                  (src == "live" ? "" : " (already attached; time from " + (src == "windows" ? "Windows" : "now") + ")"));

        if (!quiet)
        {
            var settings = _db.LoadSettings();
            if (session.Locked)
                _db.AddFlag(ts, device.Id, session.Id, FlagKind.Locked, device.Display + " was connected while the PC was locked.");
            if (src == "live" && settings.Unusual(ts))
                _db.AddFlag(ts, device.Id, session.Id, FlagKind.Unusual, $"{device.Display} was connected at {Fmt.Local(ts):HH:mm}.");
            Judge(live, added, settings);
            if (src != "live")
                Announce(live, settings);
        }
        Revision++;
    }

    /// <summary>Checks the functions a device has just shown against the rules.</summary>
    private void Judge(Live live, List<string> added, Settings settings)
    {
        // Quiet sessions are never judged, even when a later rescan finds new functions.
        if (live.Quiet) return;
        var device = live.Device;
        var session = live.Session;
        var functions = Kind.Split(device.Functions);

        // The locked-storage alert is decided once per session. The flag is set even when the
        // alert is off, so turning it on later does not fire for the same session.
        if (session.Locked && functions.Contains(Kind.Storage) && !live.LockedStorageSaid)
        {
            live.LockedStorageSaid = true;
            if (settings.AlertLockedStorage)
                Alerts.Enqueue(new Alert
                {
                    Type = "locked_storage", DeviceId = device.Id,
                    Title = "Storage connected while the PC was locked",
                    Message = $"{device.Display} was plugged in at {Fmt.Local(session.ConnectTs):HH:mm} while the PC was locked.",
                });
        }

        foreach (var f in added)
        {
            // SecuritySaid.Add returns false for a function already reported, so each of keyboard
            // and network is flagged at most once per session.
            if (f is not (Kind.Keyboard or Kind.Network) || !live.SecuritySaid.Add(f)) continue;
            var typing = f == Kind.Keyboard && functions.Contains(Kind.Storage);
            if (typing)
                _db.AddFlag(session.ConnectTs, device.Id, session.Id, FlagKind.StorageKeyboard,
                    device.Display + " is a storage device that also presents itself as a keyboard. A stick that types by itself is a known attack.");
            else
                _db.AddFlag(session.ConnectTs, device.Id, session.Id, f == Kind.Keyboard ? FlagKind.NewKeyboard : FlagKind.NewNetwork,
                    f == Kind.Keyboard
                        ? device.Display + " is a keyboard this PC has not seen before."
                        : device.Display + " is a network adapter this PC has not seen before.");

            if (settings.AlertSecurity)
            {
                // A security alert replaces the "new device" notice for this session.
                live.AnnounceNew = false;
                Alerts.Enqueue(new Alert
                {
                    Type = "security", DeviceId = device.Id, Actions = true,
                    Title = typing ? "Security notice: storage device acting as a keyboard"
                        : f == Kind.Keyboard ? "Security notice: new keyboard connected"
                        : "Security notice: new network adapter connected",
                    Message = typing
                        ? device.Display + " is a storage device that also presents itself as a keyboard. A stick that types by itself is a known attack. Unplug it unless you expected this."
                        : f == Kind.Keyboard
                            ? device.Display + " can type on this PC (" + Kind.Describe(device.Kind, device.Functions, device.Detail) + "). If you did not plug in a keyboard, unplug it."
                            : device.Display + " can carry this PC's network traffic. If you did not plug in a network adapter, unplug it.",
                });
            }
        }

        // Covers storage appearing after the keyboard was already seen. The "storage+keyboard" key
        // makes it flag at most once, and only when this pass did not already flag keyboard
        // together with storage.
        if (added.Contains(Kind.Storage) && functions.Contains(Kind.Keyboard) && !added.Contains(Kind.Keyboard)
            && live.SecuritySaid.Add("storage+keyboard"))
            _db.AddFlag(session.ConnectTs, device.Id, session.Id, FlagKind.StorageKeyboard,
                device.Display + " is a storage device that also presents itself as a keyboard. A stick that types by itself is a known attack.");
    }

    /// <summary>Tells about a device seen for the first time, once.</summary>
    private void Announce(Live live, Settings settings)
    {
        if (!live.AnnounceNew) return;
        live.AnnounceNew = false;
        if (!settings.AlertNew) return;
        var device = live.Device;
        var by = device.Vendor != "" && !device.Display.Contains(device.Vendor, StringComparison.OrdinalIgnoreCase)
            ? " by " + device.Vendor : "";
        Alerts.Enqueue(new Alert
        {
            Type = "new", DeviceId = device.Id, Actions = true,
            Title = "New USB device connected",
            Message = $"{device.Display}{by}: {Kind.Describe(device.Kind, device.Functions, device.Detail).ToLowerInvariant()}. Portside has not seen it before.",
        });
    }

    /// <summary>Reads again every attached device whose rescan is due.</summary>
    private void RunDueRescans()
    {
        var now = Fmt.Now;
        List<string> due;
        lock (_gate)
        {
            // Distinct collapses several due entries for the same id into one reading.
            due = _rescans.Where(r => r.Due <= now).Select(r => r.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _rescans.RemoveAll(r => r.Due <= now);
        }
        if (due.Count == 0) return;

        var settings = _db.LoadSettings();
        foreach (var id in due)
        {
            Live? live;
            lock (_gate)
                _live.TryGetValue(id, out live);
            // The device left before its rescan was due.
            if (live is null) continue;

            var info = UsbScan.One(id);
            if (info is not null)
            {
                var (device, _, added) = _db.SaveDevice(info, Fmt.Now);
                live.Device = device;
                // Under the session's lock, because an eject samples the same volumes on the window's thread.
                lock (live)
                {
                    Merge(live.Session, info);
                    _db.UpdateSession(live.Session);
                }
                Judge(live, added, settings);
            }
            // This runs even when the reading fails, so a new device is still announced at the
            // first due rescan.
            Announce(live, settings);
        }
        Publish();
    }

    /// <summary>Takes into the session what a later reading knows and it does not.</summary>
    private static void Merge(Session s, UsbInfo info)
    {
        if (info.Port != "") s.Port = info.Port;
        if (info.Hub != "") s.Hub = info.Hub;
        if (info.Speed != "") s.Speed = info.Speed;
        foreach (var v in info.Volumes)
        {
            var known = s.Volumes.FirstOrDefault(o => o.Letter == v.Letter);
            if (known is null)
            {
                s.Volumes.Add(v);
                continue;
            }
            // The free space at connect is taken only from the first reading that had a capacity;
            // later readings never overwrite it.
            if (known.Capacity == 0 && v.Capacity > 0)
                known.FreeConnect = v.FreeConnect;
            // Readings with zero capacity are treated as not yet mounted and never overwrite known
            // values.
            if (v.Capacity > 0)
            {
                known.Label = v.Label;
                known.Fs = v.Fs;
                known.Capacity = v.Capacity;
                known.FreeLast = v.FreeLast;
                known.FreeLastTs = v.FreeLastTs;
            }
        }
    }

    /// <summary>Closes the attachment of a device that was unplugged.</summary>
    private void Leave(string instanceId, long ts)
    {
        Live? live;
        lock (_gate)
        {
            // A leave for an unknown or already closed device is ignored. Its pending rescans are
            // dropped with it.
            if (!_live.Remove(instanceId, out live)) return;
            _rescans.RemoveAll(r => string.Equals(r.Id, instanceId, StringComparison.OrdinalIgnoreCase));
        }

        var settings = _db.LoadSettings();
        // The session is stored one last time so its latest volume readings are kept before it is
        // closed.
        _db.UpdateSession(live.Session);
        _db.CloseSession(live.Session.Id, ts, live.Ejected ? "eject" : "live");
        _db.TouchDevice(live.Device.Id, ts);
        var device = _db.DeviceById(live.Device.Id) ?? live.Device;
        Log.Write($"Disconnected: {device.Display} [{device.Key}] after {Fmt.Span(ts - live.Session.ConnectTs)}" +
                  (live.Ejected ? " (ejected from Portside)" : ""));
        live.Device = device;
        // A device unplugged before any rescan ran still gets its "new" notice once.
        Announce(live, settings);
        if (device.AlertDisconnect && settings.AlertDisconnect)
            Alerts.Enqueue(new Alert
            {
                Type = "disconnect", DeviceId = device.Id,
                Title = device.Display + " was disconnected",
                Message = $"Disconnected at {Fmt.Local(ts):HH:mm} after {Fmt.Span(ts - live.Session.ConnectTs)}.",
            });
        Publish();
    }

    /// <summary>The minute's sample: reads the free space of every volume and warns when one is nearly full.</summary>
    private void Tick()
    {
        // Set before the reading, so a slow or failing sample is not retried at once in a loop.
        _lastTick = Fmt.Now;
        var settings = _db.LoadSettings();
        List<Live> lives;
        lock (_gate)
            lives = [.. _live.Values];

        var changed = false;
        foreach (var live in lives.Where(l => l.Session.Volumes.Count > 0))
        {
            lock (live)
                changed |= Sample(live);
            var full = live.Session.Volumes
                .Where(v => v.Capacity > 0 && v.UsedPercent >= settings.NearlyFullPercent).ToList();
            // The nearly-full warning is decided at most once per session. FullSaid is set even
            // when the alert is off.
            if (full.Count > 0 && !live.FullSaid)
            {
                live.FullSaid = true;
                if (settings.AlertNearlyFull)
                    Alerts.Enqueue(new Alert
                    {
                        Type = "nearly_full", DeviceId = live.Device.Id,
                        Title = live.Device.Display + " is nearly full",
                        Message = string.Join("  ", full.Select(v => $"{v.Letter} is {v.UsedPercent:0}% full, {Fmt.Size(v.FreeLast)} free.")),
                    });
            }
        }
        _db.SetState("alive", new Stamp { Ts = _lastTick });
        if (changed)
            Publish();
    }

    /// <summary>Reads the session's volumes again; true if anything changed.</summary>
    private bool Sample(Live live)
    {
        var changed = false;
        foreach (var vol in live.Session.Volumes)
        {
            var read = UsbScan.ReadVolume(vol.Letter);
            // A volume that cannot be read keeps its last values.
            if (read.Capacity == 0) continue;
            changed |= read.FreeLast != vol.FreeLast || vol.Capacity == 0;
            if (vol.Capacity == 0)
                vol.FreeConnect = read.FreeConnect;
            vol.Label = read.Label;
            vol.Fs = read.Fs;
            vol.Capacity = read.Capacity;
            vol.FreeLast = read.FreeLast;
            vol.FreeLastTs = read.FreeLastTs;
        }
        if (changed)
            _db.UpdateSession(live.Session);
        return changed;
    }

    /// <summary>Hands the window what is attached now.</summary>
    private void Publish()
    {
        List<Attached> attached;
        lock (_gate)
            attached = _live.Values.Select(l => new Attached
            {
                Device = _db.DeviceById(l.Device.Id) ?? l.Device,
                Session = l.Session,
                InstanceId = l.Session.InstanceId,
            }).ToList();
        Connected = attached;
        Revision++;
    }

    /// <summary>Shows what the database holds as attached, without watching the ports.</summary>
    public static void Peek(Db db)
    {
        var devices = db.Devices(Fmt.Now).ToDictionary(d => d.Id);
        Connected = db.OpenSessions()
            .Where(s => devices.ContainsKey(s.DeviceId))
            .Select(s => new Attached { Device = devices[s.DeviceId], Session = s, InstanceId = s.InstanceId })
            .ToList();
        StatusText = "Watching the USB ports";
        Ready = true;
        Revision++;
    }

    public void Refresh() => Publish();

    /// <summary>Prepares an attached device for unplugging.</summary>
    public (bool Ok, string Message) Eject(string instanceId)
    {
        Live? live;
        lock (_gate)
            _live.TryGetValue(instanceId, out live);
        if (live is null)
            return (false, "That device is no longer attached.");

        // This runs on the window's side, so the volumes are read under the lock the watcher
        // thread takes to merge and sample them.
        List<string> letters;
        lock (live)
        {
            Sample(live);
            letters = live.Session.Volumes.Select(v => v.Letter).ToList();
        }
        var (ok, error) = Ejector.Eject(instanceId, letters);
        if (ok)
            live.Ejected = true;
        Log.Write("Eject " + live.Device.Display + ": " + (ok ? "done" : error));
        return (ok, ok ? live.Device.Display + " can now be unplugged." : error);
    }

    private sealed record Work(string What, string InstanceId, long Ts);

    private sealed class Live
    {
        public bool AnnounceNew;
        public bool Quiet;
        public bool Ejected;
        public bool FullSaid;
        public bool LockedStorageSaid;
        public Session Session = new();
        public Device Device = new();
        public readonly HashSet<string> SecuritySaid = new();
    }

    public sealed class Stamp
    {
        public long Ts { get; set; }
    }
}
