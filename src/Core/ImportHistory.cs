using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Portside.Core;

/// <summary>
/// What the import found and added, so the tray balloon can say something true.
///
/// Devices counts every device Windows remembers;
/// the record counts say how many new records each source added to the history.
/// </summary>
public sealed class ImportStats
{
    public long Ts { get; set; }
    public int Devices { get; set; }
    public int Registry { get; set; }
    public int Usbstor { get; set; }
    public int SetupLog { get; set; }
    public int EventLog { get; set; }
    public string SetupLogNote { get; set; } = "";
    public string EventLogNote { get; set; } = "";
}

/// <summary>
/// Puts on the history the dates Windows wrote down about the USB devices this computer has seen.
///
/// The device registry under <c>Enum\USB</c> gives each remembered device
/// its first installation, its last arrival and its last removal;
/// <c>Enum\USBSTOR</c> gives the first installation of a storage device;
/// <c>%WINDIR%\INF\setupapi.dev*.log</c> gives when installations began and when devices were deleted;
/// the Kernel-PnP configuration log gives when devices were configured and started.
///
/// A log that cannot be read is noted in the stats and leaves the other records in place.
/// </summary>
public static partial class Importer
{
    public const string SrcUsb = "Windows device registry (USB)";
    public const string SrcUsbstor = "Windows device registry (USBSTOR)";
    public const string SrcSetupLog = "setupapi.dev.log";
    public const string SrcEvents = "Kernel-PnP event log";

    /// <summary>
    /// The group keeps only USB\VID_xxxx&amp;PID_xxxx\rest; a section for any other bus does not
    /// match and is skipped.
    /// </summary>
    [GeneratedRegex(@"^>>>\s+\[.*Device Install.* - (USB\\VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}\\[^\]]+)\]")]
    private static partial Regex InstallSection();

    [GeneratedRegex(@"^>>>\s+\[Delete Device - (USB\\VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}\\[^\]]+)\]")]
    private static partial Regex DeleteSection();

    /// <summary>
    /// The section start line follows its section header; its time is the time given to that
    /// section.
    /// </summary>
    [GeneratedRegex(@"^>>>\s+Section start (\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3})")]
    private static partial Regex SectionStart();

    public static ImportStats Run(Db db)
    {
        var stats = new ImportStats { Ts = Fmt.Now };
        // instance id, key, to the device id the history keeps it with
        var byInstance = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var bySerial = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var remembered = UsbScan.Remembered();

        db.Batch(() =>
        {
            foreach (var u in remembered)
            {
                // Every remembered device is saved first, so the later sources can find it by
                // instance id or serial.
                var (device, _, _) = db.SaveDevice(u, 0);
                byInstance[u.InstanceId] = device.Id;
                // Only real serials are mapped; a serial Windows generated would not identify the
                // same device under USBSTOR.
                if (u.HasSerial) bySerial[u.Serial] = device.Id;
                stats.Devices++;
                // AddImport gives true only for a record it added, so running the import again
                // adds nothing twice and the counts stay at zero.
                if (u.FirstInstallTs is { } f && db.AddImport(device.Id, f, "first_installed", SrcUsb)) stats.Registry++;
                if (u.ArrivalTs is { } a && db.AddImport(device.Id, a, "last_arrival", SrcUsb)) stats.Registry++;
                if (u.RemovalTs is { } r && db.AddImport(device.Id, r, "last_removal", SrcUsb)) stats.Registry++;
            }
        });

        db.Batch(() =>
        {
            foreach (var (instance, _) in Native.Enumerate("USBSTOR", false))
            {
                var p = instance.Split('\\');
                // A USBSTOR instance id has three parts, the last being serial&n; anything else is
                // skipped.
                if (p.Length != 3) continue;
                if (Native.CM_Locate_DevNodeW(out var dn, instance, Native.CM_LOCATE_DEVNODE_PHANTOM) != Native.CR_SUCCESS) continue;
                int at = p[2].LastIndexOf('&');
                // The part after the last '&' is cut off, so ABC123&0 gives the serial ABC123.
                string serial = at > 0 ? p[2][..at] : p[2];
                if (!bySerial.TryGetValue(serial, out long id)) continue; // "0" and friends were never kept
                // The friendly name loses its " USB Device" ending before it is kept as the
                // detail.
                var friendly = Native.Str(dn, Native.KeyFriendlyName).Replace(" USB Device", "").Trim();
                if (Native.Date(dn, Native.KeyFirstInstallDate) is { } time && db.AddImport(id, time, "first_installed", SrcUsbstor, friendly)) stats.Usbstor++;
            }
        });

        // setupapi.dev.log records when each device's installation began and when a device was deleted
        // from Windows' device list. The earliest installation of each device and every deletion are kept.
        //
        // Windows may write the file while it is read, so it is opened sharing read, write and delete.
        try
        {
            var earliest = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var deleted = new List<(string Instance, long Ts)>();
            var logs = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "setupapi.dev*.log");
            foreach (var file in logs)
            {
                string? section = null;
                bool deleting = false;
                using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var read = new StreamReader(s);
                while (read.ReadLine() is { } text)
                {
                    // Only lines starting with ">>>" can be a section header or a section start,
                    // so the rest are skipped cheaply.
                    if (!text.StartsWith(">>>")) continue;
                    if (InstallSection().Match(text) is { Success: true } m)
                    {
                        // Ids are upper-cased so the same device gathered from several log files
                        // comes under one key.
                        section = m.Groups[1].Value.Trim().ToUpperInvariant();
                        deleting = false;
                        continue;
                    }
                    if (DeleteSection().Match(text) is { Success: true } d)
                    {
                        section = d.Groups[1].Value.Trim().ToUpperInvariant();
                        deleting = true;
                        continue;
                    }
                    if (section is null) continue;
                    if (SectionStart().Match(text) is { Success: true } t
                        && DateTime.TryParseExact(t.Groups[1].Value, "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var stamp))
                    {
                        long ts = Fmt.Unix(stamp);
                        // Every deletion is kept, while only the earliest installation of each
                        // device is kept.
                        if (deleting) deleted.Add((section, ts));
                        else if (!earliest.TryGetValue(section, out long known) || ts < known) earliest[section] = ts;
                    }
                    // The section ends once its first line after the header has been checked, so a
                    // later start line is never given to it.
                    section = null;
                }
            }
            db.Batch(() =>
            {
                foreach (var (instance, ts) in earliest)
                    if (UsbScan.IsDevice(instance) && db.AddImport(DeviceFor(db, instance, byInstance), ts, "first_installed", SrcSetupLog))
                        stats.SetupLog++;
                foreach (var (instance, ts) in deleted)
                    if (UsbScan.IsDevice(instance) && db.AddImport(DeviceFor(db, instance, byInstance), ts, "deleted", SrcSetupLog))
                        stats.SetupLog++;
            });
            // The note counts every earliest installation found, not only the ones that were
            // added.
            stats.SetupLogNote = $"{earliest.Count} first installations and {deleted.Count(d => UsbScan.IsDevice(d.Instance))} removals of USB devices found";
        }
        catch (Exception e)
        {
            // A failure here leaves the records already added by the registry steps in place and
            // goes on to the event log.
            stats.SetupLogNote = "Not readable: " + e.Message;
            Log.Write("Import, setupapi.dev.log: " + e.Message);
        }

        // The Kernel-PnP configuration log records when each device was configured (event 400)
        // and when it was started (event 410).
        try
        {
            var found = new List<(string Instance, long Ts, string Kind)>();
            using (var r = new EventLogReader(new EventLogQuery("Microsoft-Windows-Kernel-PnP/Configuration", PathType.LogName,
                "*[System[(EventID=400 or EventID=410)]]")))
            {
                while (r.ReadEvent() is { } ev)
                {
                    using (ev)
                    {
                        // An event with no time, or whose first property is not a string, is
                        // skipped.
                        if (ev.TimeCreated is not { } time || ev.Properties.Count == 0 || ev.Properties[0].Value is not string id) continue;
                        id = id.ToUpperInvariant();
                        // Event 400 is recorded as configured and every other one, which is 410
                        // here, as started.
                        if (UsbScan.IsDevice(id)) found.Add((id, Fmt.Unix(time), ev.Id == 400 ? "configured" : "started"));
                    }
                }
            }
            db.Batch(() =>
            {
                foreach (var (id, ts, kind) in found)
                    if (db.AddImport(DeviceFor(db, id, byInstance), ts, kind, SrcEvents)) stats.EventLog++;
            });
            stats.EventLogNote = $"{found.Count} records about USB devices";
        }
        catch (Exception e)
        {
            stats.EventLogNote = "Not readable: " + e.Message;
            Log.Write("Import, Kernel-PnP log: " + e.Message);
        }

        // Each device's first-installed date is the earliest of what the sources said
        // about its installation, configuration or start.
        foreach (var group in db.Imports(0).Where(i => i.What is "first_installed" or "configured" or "started").GroupBy(i => i.DeviceId))
            db.SetFirstInstalled(group.Key, group.Min(i => i.Ts));

        db.SetState("import", stats);
        Log.Write($"Import from Windows: {stats.Devices} devices remembered; records added: {stats.Registry} from the USB registry, {stats.Usbstor} from USBSTOR, {stats.SetupLog} from setupapi.dev.log ({stats.SetupLogNote}), {stats.EventLog} from the Kernel-PnP log ({stats.EventLogNote}).");
        return stats;
    }

    /// <summary>
    /// A device a log mentions that the registry did not show,
    /// so it is given a row of its own from the instance id itself,
    /// with nothing else known about it yet.
    /// </summary>
    private static long DeviceFor(Db db, string instance, Dictionary<string, long> byInstance)
    {
        if (byInstance.TryGetValue(instance, out var id)) return id;
        var p = instance.Split('\\');
        // The fixed offsets read VID_xxxx&PID_xxxx: the vendor id is at offset 4 and the product
        // id at offset 13, four characters each.
        string vid = p[1].Substring(4, 4), pid = p[1].Substring(13, 4);
        // A second character '&' marks an instance id that Windows generated, such as 6&1a2b...,
        // so it is not kept as a serial.
        bool generated = p[2].Length > 1 && p[2][1] == '&';
        var u = new UsbInfo
        {
            InstanceId = instance, Vid = vid, Pid = pid,
            HasSerial = !generated, Serial = generated ? "" : p[2],
            Vendor = UsbIds.Vendor(vid), Name = UsbIds.Product(vid, pid), Functions = Kind.Other,
        };
        // The new id is cached, so a device mentioned many times in the logs is saved only once.
        return byInstance[instance] = db.SaveDevice(u, 0).Device.Id;
    }
}
