using System.Runtime.InteropServices;
using System.Text;
using Portside.Core;

namespace Portside.Tests;

/// <summary>Describes devices to the device-manager stand-in (stubs/cfgmgr32) through its stub_ exports.</summary>
public static class Machine
{
    [DllImport("cfgmgr32.dll")] private static extern void stub_reset();
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint stub_node(string id, uint parent, int present);
    [DllImport("cfgmgr32.dll")] private static extern void stub_prop(uint node, ref Native.DevPropKey key, uint type, byte[] data, uint size);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern void stub_interface(uint node, ref Guid cls, string link);
    [DllImport("cfgmgr32.dll")] public static extern void stub_port(uint hub, uint port, uint usb3Flags, int speed);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] public static extern void stub_veto(uint node, int type, string name);
    [DllImport("cfgmgr32.dll")] private static extern void stub_plug(uint node, int present);

    public static readonly Guid DiskInterface = Native.DiskInterface;

    /// <summary>An empty machine with one USB 3 root hub.</summary>
    public static uint Reset()
    {
        stub_reset();
        var hub = Node(@"USB\ROOT_HUB30\4&2B8B5B2C&0&0", 0, true, (Native.KeyDeviceDesc, "USB Root Hub (USB 3.0)"), (Native.KeyService, "USBHUB3"));
        Interface(hub, Native.UsbHubInterface);
        return hub;
    }

    /// <summary>A node with its properties: a string, a string list, a number or a date.</summary>
    public static uint Node(string id, uint parent, bool present, params (Native.DevPropKey Key, object Value)[] props)
    {
        var node = stub_node(id, parent, present ? 1 : 0);
        foreach (var (key, value) in props)
        {
            var (type, bytes) = value switch
            {
                string s => (0x12u, Encoding.Unicode.GetBytes(s + "\0")),
                string[] l => (0x2012u, Encoding.Unicode.GetBytes(string.Join("\0", l) + "\0\0")),
                uint u => (0x7u, BitConverter.GetBytes(u)),
                DateTime d => (0x10u, BitConverter.GetBytes(d.ToFileTimeUtc())),
                _ => throw new ArgumentException(value.ToString()),
            };
            var k = key;
            stub_prop(node, ref k, type, bytes, (uint)bytes.Length);
        }
        return node;
    }

    /// <summary>Gives a node an interface of a class, with the symbolic link Windows would make from its id.</summary>
    public static void Interface(uint node, Guid cls, string? id = null)
    {
        id ??= Native.DeviceId(node);
        stub_interface(node, ref cls, @"\\?\" + id.Replace('\\', '#') + "#{" + cls + "}");
    }

    /// <summary>A USB device on a hub port, with its USB device interface, as Windows lists one.</summary>
    public static uint Usb(uint hub, string vidPid, string suffix, uint port, bool present, params (Native.DevPropKey, object)[] props)
    {
        var node = Node($@"USB\{vidPid}\{suffix}", hub, present, [(Native.KeyAddress, port), .. props]);
        Interface(node, Native.UsbDeviceInterface);
        return node;
    }

    public static uint Keyboard(uint device) => Node($@"HID\KBD{device}\1", device, true,
        (Native.KeyClass, "Keyboard"), (Native.KeyService, "kbdhid"));

    public static void Plug(uint node, bool present) => stub_plug(node, present ? 1 : 0);
}
