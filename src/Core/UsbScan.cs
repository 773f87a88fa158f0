using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Portside.Core;

public static partial class UsbScan
{
    [GeneratedRegex(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex DeviceId();

    [GeneratedRegex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex VidPid();

    public static bool IsDevice(string instanceId) => DeviceId().IsMatch(instanceId);

    /// <summary>What the tree reports right now, with drive letters.</summary>
    public static List<UsbInfo> Present()
    {
        // Lazy so drive letters are gathered once per snapshot, and only if some present device
        // actually has a disk under it.
        var roots = new Lazy<Dictionary<(uint, uint), List<string>>>(DriveLetters);
        var list = new List<UsbInfo>();
        foreach (var (id, dev) in Native.Enumerate("USB", true))
            if (IsDevice(id) && Read(id, dev, true, roots) is { } u) list.Add(u);
        return list;
    }

    /// <summary>One device read on its own. The same full read the snapshot gets, volumes
    /// included.</summary>
    public static UsbInfo? One(string instanceId)
    {
        if (!IsDevice(instanceId) || Native.CM_Locate_DevNodeW(out var dev, instanceId, Native.CM_LOCATE_DEVNODE_NORMAL) != Native.CR_SUCCESS) return null;
        return Read(instanceId, dev, true, new Lazy<Dictionary<(uint, uint), List<string>>>(DriveLetters));
    }

    /// <summary>Everything that ever announced itself, live or not. The functions
    /// of the USB and HID nodes that share a device's VID and PID are merged into its own.</summary>
    public static List<UsbInfo> Remembered()
    {
        var hid = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var detail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in new[] { "USB", "HID" })
            foreach (var (id, dev) in Native.Enumerate(root))
            {
                // Only child function nodes count here: full device ids are skipped, as they get
                // their own entry in the second loop, and ids without VID and PID have no key to
                // merge under.
                if (IsDevice(id) || VidPid().Match(id) is not { Success: true } m ||
                    Native.CM_Locate_DevNodeW(out uint node, id, Native.CM_LOCATE_DEVNODE_PHANTOM) != Native.CR_SUCCESS) continue;
                // Key is "VID:PID" as matched, so a device read later with upper-cased ids only
                // finds it when the case agrees.
                string key = m.Groups[1].Value + ":" + m.Groups[2].Value;
                if (!hid.TryGetValue(key, out var fns)) hid[key] = fns = new HashSet<string>();
                string d = detail.GetValueOrDefault(key, "");
                Classify(node, fns, null, ref d);
                detail[key] = d;
            }
        var list = new List<UsbInfo>();
        foreach (var (id, dev) in Native.Enumerate("USB"))
        {
            if (!IsDevice(id) || Native.CM_Locate_DevNodeW(out uint node, id, Native.CM_LOCATE_DEVNODE_PHANTOM) != Native.CR_SUCCESS ||
                Read(id, node, false, null) is not { } u) continue;
            if (hid.TryGetValue(u.Vid + ":" + u.Pid, out var fns))
            {
                var all = Kind.Split(u.Functions).Concat(fns).Distinct().ToList();
                // "other" is only a placeholder for "nothing found", so it is dropped once any
                // real function joins it.
                if (all.Count > 1) all.Remove(Kind.Other);
                u.Kind = Kind.Pick(all);
                u.Functions = string.Join(",", Kind.All.Where(all.Contains));
                // A detail the device found on its own nodes wins over the one merged from its VID
                // and PID siblings.
                if (u.Detail == "") u.Detail = detail.GetValueOrDefault(u.Vid + ":" + u.Pid, "");
            }
            list.Add(u);
        }
        return list;
    }

    /// <summary>One device's fields. Volumes are read only for a present device, and only
    /// when drive letters are passed.</summary>
    private static UsbInfo? Read(string id, uint devInst, bool present, Lazy<Dictionary<(uint, uint), List<string>>>? letters)
    {
        if (DeviceId().Match(id) is not { Success: true } m) return null;
        var u = new UsbInfo
        {
            InstanceId = id.ToUpperInvariant(), Vid = m.Groups[1].Value.ToUpperInvariant(), Pid = m.Groups[2].Value.ToUpperInvariant(),
            Present = present,
            FirstInstallTs = Native.Date(devInst, Native.KeyFirstInstallDate),
            ArrivalTs = Native.Date(devInst, Native.KeyLastArrivalDate),
            RemovalTs = Native.Date(devInst, Native.KeyLastRemovalDate),
        };
        // 16 on CAPABILITIES is CM_DEVCAP_UNIQUEID. An instance suffix whose second
        // character is '&' was made up by Windows, so it is no serial.
        string s = m.Groups[3].Value;
        // A one-character suffix is never counted as generated, since there is no second character
        // to test.
        bool generated = s.Length > 1 && s[1] == '&';
        // A missing CAPABILITIES value is read as "unique id" so the suffix alone decides; a
        // present value needs bit 16 and a real suffix.
        u.HasSerial = Native.UInt(devInst, Native.KeyCapabilities) is { } cap ? (cap & 16) != 0 && !generated : !generated;
        u.Serial = u.HasSerial ? s : "";
        var functions = new HashSet<string>();
        var disks = new List<uint>();
        string detail = "";
        Classify(devInst, functions, disks, ref detail);
        // Hubs are not walked, otherwise every device behind them would be folded into the hub's
        // functions.
        if (present && !functions.Contains(Kind.Hub))
            Walk(devInst, 0, functions, disks, ref detail);
        // An empty set still gets one entry so Kind.Pick and the joined string always have
        // something to show.
        if (functions.Count == 0) functions.Add(Kind.Other);
        u.Kind = Kind.Pick(functions);
        // In Kind.All's order rather than discovery order, so the string reads the same
        // way every time.
        u.Functions = string.Join(",", Kind.All.Where(functions.Contains));
        u.Detail = detail;
        string vendor = UsbIds.Vendor(u.Vid);
        string prop = Native.Str(devInst, Native.KeyManufacturer);
        // Manufacturer strings in parentheses or mentioning "Compatible" are generic driver text,
        // so they are left out rather than shown as a vendor.
        u.Vendor = vendor != "" ? vendor : prop != "" && !prop.StartsWith('(') && !prop.Contains("Compatible", StringComparison.OrdinalIgnoreCase) ? prop : "";
        // The disk's friendly name first, without its " USB Device" suffix, then what the
        // device reports over the bus, then the id table, then the device description.
        string busReported = Native.Str(devInst, Native.KeyBusReportedDesc).Trim();
        string product = UsbIds.Product(u.Vid, u.Pid);
        string diskName = disks.Count > 0 ? Native.Str(disks[0], Native.KeyFriendlyName).Replace(" USB Device", "").Trim() : "";
        u.Name = diskName != "" ? diskName : busReported != "" ? busReported : product != "" ? product : Native.Str(devInst, Native.KeyDeviceDesc);
        if (present)
        {
            // Port and speed from the parent hub, the way Device Manager obtains the
            // location. Address is the 1-based port on its own hub.
            uint? port = Native.UInt(devInst, Native.KeyAddress);
            // A null or zero Address compares false, leaving Port empty and skipping the speed
            // query.
            u.Port = port > 0 ? $"Port {port}" : "";
            if (Native.CM_Get_Parent(out uint hub, devInst, 0) == Native.CR_SUCCESS)
            {
                string hubProp = Native.Str(hub, Native.KeyFriendlyName);
                u.Hub = hubProp != "" ? hubProp : Native.Str(hub, Native.KeyDeviceDesc);
                if (port > 0)
                    u.Speed = Speed(Native.DeviceId(hub), port.Value);
            }
            if (letters != null) u.Volumes = Volumes(disks, letters);
        }
        return u;
    }

    /// <summary>The nodes under a device, down to five levels. Bluetooth nodes are skipped,
    /// and anything that itself looks like a USB device is counted by its own entry rather
    /// than folded into its parent's.</summary>
    private static void Walk(uint node, int depth, HashSet<string> functions, List<uint>? disks, ref string detail)
    {
        foreach (uint c in Native.Children(node))
        {
            string id = Native.DeviceId(c);
            // A child that matches the full device pattern is a separate device, e.g. one behind a
            // hub built into a composite; it is listed by itself.
            if (id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) || IsDevice(id)) continue;
            Classify(c, functions, disks, ref detail);
            // Depth 0 to 4 gives five levels below the device; deeper nodes are never classified.
            if (depth < 4) Walk(c, depth + 1, functions, disks, ref detail);
        }
    }

    /// <summary>Adds the functions one node shows by its setup class, its service and its
    /// compatible ids.</summary>
    private static void Classify(uint node, HashSet<string> functions, List<uint>? disks, ref string detail)
    {
        string cls = Native.Str(node, Native.KeyClass).ToUpperInvariant();
        string svc = Native.Str(node, Native.KeyService).ToUpperInvariant();
        var compat = Native.StrList(node, Native.KeyCompatibleIds).Select(c => c.ToUpperInvariant()).ToList();
        // Prefix match, so "03&SUBCLASS_01&PROT_01" matches the full class string and "08" matches
        // any subclass of class 08.
        bool Usb(string code) => compat.Any(c => c.StartsWith("USB\\CLASS_" + code));
        switch (cls)
        {
            case "KEYBOARD": functions.Add(Kind.Keyboard); break;
            case "MOUSE": functions.Add(Kind.Mouse); break;
            case "DISKDRIVE": functions.Add(Kind.Storage); disks?.Add(node); break;
            case "CDROM": functions.Add(Kind.Storage); break;
            case "WPD" or "ANDROIDUSBDEVICECLASS": functions.Add(Kind.Phone); break;
            case "MEDIA" or "AUDIOENDPOINT": functions.Add(Kind.Audio); break;
            case "IMAGE" or "CAMERA": functions.Add(Kind.Camera); break;
            case "PRINTER": functions.Add(Kind.Printer); break;
            case "NET": functions.Add(Kind.Network); break;
            case "BLUETOOTH": detail = "Bluetooth adapter"; break;
            case "BIOMETRIC": detail = "Fingerprint reader"; break;
            case "SMARTCARDREADER": detail = "Smart card reader"; break;
            // PORTS, MODEM and HIDCLASS only fill an empty detail, so a more specific one found on
            // another node is kept.
            case "PORTS" when detail == "": detail = "Serial port"; break;
            case "MODEM" when detail == "": detail = "Modem"; break;
            case "HIDCLASS" when detail == "": detail = "Input device"; break;
        }
        switch (svc)
        {
            case "USBSTOR" or "UASPSTOR": functions.Add(Kind.Storage); break;
            case "USBHUB3" or "USBHUB": functions.Add(Kind.Hub); break;
            case "USBPRINT": functions.Add(Kind.Printer); break;
            case "USBAUDIO" or "USBAUDIO2": functions.Add(Kind.Audio); break;
            case "USBVIDEO": functions.Add(Kind.Camera); break;
            case "WPDUSB" or "WUDFWPDMTP": functions.Add(Kind.Phone); break;
            case "BTHUSB": detail = "Bluetooth adapter"; break;
        }
        // The compatible-ID class number is what Windows itself binds class drivers by.
        if (Usb("08")) functions.Add(Kind.Storage);
        if (Usb("09")) functions.Add(Kind.Hub);
        if (Usb("07")) functions.Add(Kind.Printer);
        if (Usb("01")) functions.Add(Kind.Audio);
        if (Usb("0E") || Usb("06")) functions.Add(Kind.Camera);
        if (Usb(@"E0&SUBCLASS_01&PROT_03") || Usb(@"02&SUBCLASS_06") || Usb(@"EF&SUBCLASS_04")) functions.Add(Kind.Network);
        if (Usb(@"03&SUBCLASS_01&PROT_01")) functions.Add(Kind.Keyboard);
        if (Usb(@"03&SUBCLASS_01&PROT_02")) functions.Add(Kind.Mouse);
    }

    private static Dictionary<(uint, uint), List<string>> DriveLetters()
    {
        // One disk-number lookup per fixed or removable drive, grouped by disk.
        var map = new Dictionary<(uint, uint), List<string>>();
        foreach (var d in DriveInfo.GetDrives())
            if (d.DriveType is DriveType.Removable or DriveType.Fixed &&
                Native.DiskNumber(@"\\.\" + d.Name[..2]) is { } n)
            {
                // A disk with several partitions collects several letters under the same
                // disk-number key.
                if (!map.TryGetValue(n, out var l)) map[n] = l = new();
                l.Add(d.Name[..2]);
            }
        return map;
    }

    /// <summary>The volumes on the disks found under a device, each drive letter once.</summary>
    private static List<Vol> Volumes(List<uint> disks, Lazy<Dictionary<(uint, uint), List<string>>> letters)
    {
        var vols = new List<Vol>();
        foreach (uint disk in disks)
            foreach (string p in Native.Interfaces(Native.DiskInterface, Native.DeviceId(disk)))
                if (Native.DiskNumber(p) is { } n && letters.Value.TryGetValue(n, out var l))
                    foreach (var letter in l)
                        if (!vols.Any(v => v.Letter == letter))
                            vols.Add(ReadVolume(letter));
        return vols;
    }

    public static Vol ReadVolume(string letter)
    {
        var v = new Vol { Letter = letter, FreeLastTs = Fmt.Now };
        try
        {
            var info = new DriveInfo(letter);
            // A drive that is not ready, such as an empty card reader, returns only its letter and
            // read time.
            if (!info.IsReady) return v;
            v.Label = info.VolumeLabel;
            v.Fs = info.DriveFormat;
            v.Capacity = info.TotalSize;
            v.FreeConnect = v.FreeLast = info.TotalFreeSpace;
        }
        catch { /* an unreadable volume keeps only its letter */ }
        return v;
    }

    /// <summary>This port's negotiated speed, read as the hub driver reports it: the USB 3
    /// query first, then the older connection query.</summary>
    private static string Speed(string hubId, uint port)
    {
        try
        {
            foreach (string hubPath in Native.Interfaces(Native.UsbHubInterface, hubId))
            {
                // Opened with GENERIC_WRITE, read and write sharing and OPEN_EXISTING; a hub path
                // that will not open is skipped for the next one.
                using var h = Native.CreateFileW(hubPath, 0x40000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                if (h.IsInvalid) continue;
                byte[] buf = new byte[16];
                // Request layout: port at 0, the structure length 16 at 4, the protocol at 8 and
                // the returned flags at 12.
                BitConverter.GetBytes(port).CopyTo(buf, 0);
                BitConverter.GetBytes(16).CopyTo(buf, 4);
                BitConverter.GetBytes(4).CopyTo(buf, 8); // USB 3.0 protocol
                if (Native.DeviceIoControl(h, 0x22045C, buf, buf.Length, buf, buf.Length, out int written, IntPtr.Zero) && written >= 16)
                {
                    uint caps = BitConverter.ToUInt32(buf, 12);
                    // The SuperSpeed+ bit is checked before the plain SuperSpeed bit, since a
                    // faster port can set both.
                    if ((caps & 4) != 0) return "SuperSpeed+ (10 Gbit/s or faster)";
                    if ((caps & 1) != 0) return "SuperSpeed (5 Gbit/s)";
                }
                // Fall back to the older connection query
                buf = new byte[512];
                BitConverter.GetBytes(port).CopyTo(buf, 0);
                // The older query answers at least 24 bytes, with the speed byte at offset 23.
                if (Native.DeviceIoControl(h, 0x220448, buf, buf.Length, buf, buf.Length, out written, IntPtr.Zero) && written >= 24)
                {
                    return buf[23] switch
                    {
                        0 => "Low speed (1.5 Mbit/s)",
                        1 => "Full speed (12 Mbit/s)",
                        2 => "High speed (480 Mbit/s)",
                        3 => "SuperSpeed (5 Gbit/s)",
                        _ => "",
                    };
                }
            }
        }
        catch (Exception e) { Log.Write("USB speed: " + e.Message); }
        // An empty string means the speed could not be read from any interface of the hub.
        return "";
    }
}
