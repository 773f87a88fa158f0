/*
 * Wraps the Plug and Play configuration manager and one device-handle query as managed calls that
 * return empty results, null or 0 instead of error codes. The list calls use a size-then-read
 * pair: ask the length, allocate, read, and ask again when the list grew in between; the
 * null-separated buffers they fill are split by MultiString. Enumerate yields device IDs with
 * devnode handles, which Children, DeviceId and the typed property readers then take. Register and
 * NotifyPath serve arrival and removal callbacks, and InstanceFromPath turns an interface link
 * back into an instance ID.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Portside.Core;

/// <summary>
/// The Windows calls: the Plug and Play configuration manager (cfgmgr32.dll) for the device tree,
/// its properties, interfaces, notifications and eject, and kernel32.dll to ask a device handle.
/// </summary>
public static class Native
{
    /// <summary>
    /// Every cfgmgr32 result is compared against these; CR_BUFFER_SMALL is both the size probe's
    /// expected answer and the sign that a list grew between its size call and its read.
    /// </summary>
    public const int CR_SUCCESS = 0, CR_BUFFER_SMALL = 0x1A;
    /// <summary>
    /// The phantom flag finds a devnode for a device that is no longer attached, which Enumerate
    /// needs when it lists all devices rather than only present ones.
    /// </summary>
    public const uint CM_LOCATE_DEVNODE_NORMAL = 0, CM_LOCATE_DEVNODE_PHANTOM = 1;
    public const int MAX_PATH = 260, PNP_VetoTypeUnknown = 0;
    /// <summary>CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL and ...REMOVAL.</summary>
    public const int EventArrival = 0, EventRemove = 1;

    /// <summary>
    /// MaxDeviceIdLen sizes DeviceId's buffer, which gets one more char for the terminator.
    /// </summary>
    private const uint FilterEnumerator = 0x1, FilterPresent = 0x100, MaxDeviceIdLen = 200;
    /// <summary>
    /// Property compares the type it gets back with one of these, so a property stored as another
    /// type reads as absent.
    /// </summary>
    private const uint PropString = 0x12, PropStringList = 0x2012, PropUInt32 = 0x7, PropFileTime = 0x10;

    public static readonly Guid UsbDeviceInterface = new("A5DCBF10-6530-11D2-901F-00C04FB951ED"),
        UsbHubInterface = new("F18A0E88-C30C-11D0-8815-00A0C906BED8"),
        VolumeInterface = new("53F5630D-B6BF-11D0-94F2-00A0C91EFB8B"),
        DiskInterface = new("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

    /// <summary>DEVPROPKEY: a property set and the property's number in it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DevPropKey(Guid fmtid, uint pid)
    {
        /// <summary>
        /// Sequential layout with the GUID first and the number second must match the native
        /// struct's field order.
        /// </summary>
        public Guid Fmtid = fmtid;
        public uint Pid = pid;
    }

    /// <summary>
    /// Each key below pairs one of these sets with a property number.
    /// </summary>
    private static readonly Guid DeviceProps = new("A45C254E-DF1C-4EFD-8020-67D146A850E0"),
        BusProps = new("540B947E-8B40-45BC-A8A2-6A0B894CBDA2"),
        DateProps = new("83DA6326-97A6-4088-9453-A1923F573B29");

    public static readonly DevPropKey KeyDeviceDesc = new(DeviceProps, 2), KeyCompatibleIds = new(DeviceProps, 4),
        KeyService = new(DeviceProps, 6), KeyClass = new(DeviceProps, 9), KeyManufacturer = new(DeviceProps, 13),
        KeyFriendlyName = new(DeviceProps, 14), KeyCapabilities = new(DeviceProps, 17), KeyAddress = new(DeviceProps, 30),
        KeyBusReportedDesc = new(BusProps, 4),
        KeyFirstInstallDate = new(DateProps, 101), KeyLastArrivalDate = new(DateProps, 102), KeyLastRemovalDate = new(DateProps, 103);

    /// <summary>CM_NOTIFY_FILTER for one device interface class; the union is sized for its largest member.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 416)]
    private struct NotifyFilter
    {
        /// <summary>
        /// Register leaves Flags at 0 and sets Type 0 with one class GUID; Size always carries the
        /// full 416 bytes.
        /// </summary>
        public uint Size, Flags, Type, Reserved;
        public Guid ClassGuid;
    }

    /// <summary>
    /// The delegate passed to Register must stay referenced by the caller for as long as the
    /// registration lasts, or the garbage collector may free it while native code still calls it.
    /// </summary>
    public delegate int NotifyCallback(nint hNotify, nint context, int action, nint data, int size);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Child(out uint child, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Sibling(out uint sibling, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, [Out] char[] buffer, uint length, uint flags);

    /// <summary>
    /// Called with a null buffer and size 0 it only reports the needed size; Property relies on
    /// this.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key, out uint type,
        [Out] byte[]? buffer, ref uint size, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_SizeW(out uint length, ref Guid classGuid, string? deviceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_ListW(ref Guid classGuid, string? deviceId, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Register_Notification(ref NotifyFilter filter, nint context, NotifyCallback callback, out nint handle);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Unregister_Notification(nint handle);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Request_Device_EjectW(uint devInst, out int vetoType, StringBuilder vetoName, int nameLength, uint flags);

    /// <summary>
    /// SetLastError lets a failed call's Win32 error be read afterwards with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[]? inBuffer, int inSize,
        byte[]? outBuffer, int outSize, out int returned, nint overlapped);

    /// <summary>The devices one enumerator (USB, HID, USBSTOR) knows, each with its devnode; only the attached ones when present is set.</summary>
    public static List<(string Id, uint DevInst)> Enumerate(string enumerator, bool present = false)
    {
        var flags = FilterEnumerator | (present ? FilterPresent : 0);
        var list = new List<(string, uint)>();
        char[] buffer;
        int r;
        // The list can grow between the size call and the read; then it is asked again.
        do
        {
            // A failed size call ends the search with the list still empty, since it is filled
            // only after the loop.
            if (CM_Get_Device_ID_List_SizeW(out var length, enumerator, flags) != CR_SUCCESS) return list;
            buffer = new char[length];
            r = CM_Get_Device_ID_ListW(enumerator, buffer, length, flags);
        } while (r == CR_BUFFER_SMALL);
        // Any failure other than a grown list also yields an empty list.
        if (r != CR_SUCCESS) return list;
        // IDs that cannot be located are skipped, so the result can be shorter than the ID list.
        foreach (var id in MultiString(buffer))
            if (CM_Locate_DevNodeW(out var devInst, id, present ? CM_LOCATE_DEVNODE_NORMAL : CM_LOCATE_DEVNODE_PHANTOM) == CR_SUCCESS)
                list.Add((id, devInst));
        return list;
    }

    public static IEnumerable<uint> Children(uint devInst)
    {
        // No child yields nothing; otherwise the first child comes out, then each sibling until
        // the chain ends, each call made lazily as the caller iterates.
        if (CM_Get_Child(out var child, devInst, 0) != CR_SUCCESS) yield break;
        do yield return child;
        while (CM_Get_Sibling(out child, child, 0) == CR_SUCCESS);
    }

    public static string DeviceId(uint devInst)
    {
        var buffer = new char[MaxDeviceIdLen + 1];
        // A failure gives "" rather than an exception.
        return CM_Get_Device_IDW(devInst, buffer, (uint)buffer.Length, 0) == CR_SUCCESS ? new string(buffer).TrimEnd('\0') : "";
    }

    /// <summary>A property's raw bytes when it has the given type; null when it is absent.</summary>
    private static byte[]? Property(uint devInst, DevPropKey key, uint type)
    {
        uint size = 0;
        // Anything other than BUFFER_SMALL on the probe (absent property, other error) or a zero
        // size means absent.
        if (CM_Get_DevNode_PropertyW(devInst, ref key, out _, null, ref size, 0) != CR_BUFFER_SMALL || size == 0) return null;
        var buffer = new byte[size];
        // A read that succeeds with a different type than asked still gives null.
        return CM_Get_DevNode_PropertyW(devInst, ref key, out var actual, buffer, ref size, 0) == CR_SUCCESS && actual == type
            ? buffer : null;
    }

    /// <summary>
    /// The bytes are UTF-16; the trailing terminator is trimmed.
    /// </summary>
    public static string Str(uint devInst, DevPropKey key) =>
        Property(devInst, key, PropString) is { } b ? Encoding.Unicode.GetString(b).TrimEnd('\0') : "";

    /// <summary>
    /// An absent or mistyped property gives an empty array.
    /// </summary>
    public static string[] StrList(uint devInst, DevPropKey key) =>
        Property(devInst, key, PropStringList) is { } b ? [.. MultiString(Encoding.Unicode.GetString(b).ToCharArray())] : [];

    /// <summary>
    /// Fewer than 4 bytes also reads as absent.
    /// </summary>
    public static uint? UInt(uint devInst, DevPropKey key) =>
        Property(devInst, key, PropUInt32) is { Length: >= 4 } b ? BitConverter.ToUInt32(b) : null;

    /// <summary>A FILETIME property as Unix milliseconds.</summary>
    public static long? Date(uint devInst, DevPropKey key) =>
        Property(devInst, key, PropFileTime) is { Length: >= 8 } b
            ? Fmt.Unix(DateTime.FromFileTimeUtc(BitConverter.ToInt64(b))) : null;

    /// <summary>The symbolic links of one device's present interfaces of a class.</summary>
    public static List<string> Interfaces(Guid classGuid, string deviceId)
    {
        char[] buffer;
        int r;
        do
        {
            // The device ID limits the list to that one device's interfaces.
            if (CM_Get_Device_Interface_List_SizeW(out var length, ref classGuid, deviceId, 0) != CR_SUCCESS) return [];
            buffer = new char[length];
            r = CM_Get_Device_Interface_ListW(ref classGuid, deviceId, buffer, length, 0);
        } while (r == CR_BUFFER_SMALL);
        // Any other failure gives an empty list.
        return r == CR_SUCCESS ? [.. MultiString(buffer)] : [];
    }

    /// <summary>The disk a path is on (STORAGE_DEVICE_NUMBER's type and number), or null.</summary>
    public static (uint DeviceType, uint DeviceNumber)? DiskNumber(string path)
    {
        // Access 0 asks for no read or write rights; using closes the handle on every return path.
        using var h = CreateFileW(path, 0, 3, 0, 3, 0, 0);
        if (h.IsInvalid) return null;
        // The 12-byte buffer holds three uint fields; only the first two are read, so at least 8
        // bytes must have been written.
        var buffer = new byte[12];
        if (!DeviceIoControl(h, 0x2D1080, null, 0, buffer, buffer.Length, out var written, 0) || written < 8) return null;
        return (BitConverter.ToUInt32(buffer, 0), BitConverter.ToUInt32(buffer, 4));
    }

    /// <summary>Calls back on every arrival and removal of an interface of the class; 0 when it could not register.</summary>
    public static nint Register(Guid classGuid, NotifyCallback callback)
    {
        var filter = new NotifyFilter { Size = 416, Type = 0, ClassGuid = classGuid };
        // A failed registration returns 0, so callers test the handle against zero.
        return CM_Register_Notification(ref filter, 0, callback, out var handle) == CR_SUCCESS ? handle : 0;
    }

    /// <summary>The symbolic link in a CM_NOTIFY_EVENT_DATA: after the filter type, a reserved word and the class GUID.</summary>
    public static string NotifyPath(nint data, int size)
    {
        // The link starts 24 bytes in: 4 bytes of filter type, 4 reserved, 16 of GUID; a size of
        // 24 or less carries no link.
        if (size <= 24) return "";
        // The rest is UTF-16, so the char count is halved: a size of 124 gives 50 chars, cut at
        // the first null.
        var text = Marshal.PtrToStringUni(data + 24, (size - 24) / 2);
        var end = text.IndexOf('\0');
        return end < 0 ? text : text[..end];
    }

    /// <summary><c>\\?\USB#VID_0781&amp;PID_5581#4C53#{guid}</c> gives <c>USB\VID_0781&amp;PID_5581\4C53</c>.</summary>
    public static string InstanceFromPath(string path)
    {
        // Only the last "#{" segment is dropped, then every remaining # becomes a backslash; a
        // path without "#{" keeps all its parts.
        var p = path.StartsWith(@"\\?\") ? path[4..] : path;
        var guid = p.LastIndexOf("#{", StringComparison.Ordinal);
        return (guid >= 0 ? p[..guid] : p).Replace('#', '\\');
    }

    /// <summary>
    /// Empty entries are dropped, so the terminators and the final double null add nothing.
    /// </summary>
    private static IEnumerable<string> MultiString(char[] buffer) =>
        new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
}
