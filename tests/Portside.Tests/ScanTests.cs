/*
 * Builds a hub with a storage stick, a two-interface receiver, a generic composite device and one
 * absent device, then checks what UsbScan.Present reports for each present one.
 */
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class ScanTests
{
    [Fact]
    public void Present_devices_are_read_for_functions_serial_name_and_speed()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        // The USBSTOR service and class-08 compatible ids both point to mass storage; the test
        // expects one storage function.
        var stick = Machine.Usb(hub, "VID_0781&PID_5581", "4C530001", 2, true,
            (Native.KeyService, "USBSTOR"), (Native.KeyCapabilities, 0x10u), (Native.KeyBusReportedDesc, " Ultra USB 3.0 "),
            (Native.KeyCompatibleIds, new[] { @"USB\Class_08&SubClass_06&Prot_50", @"USB\Class_08" }));
        Machine.Node(@"USBSTOR\DISK&VEN_SANDISK&PROD_ULTRA\4C530001&0", stick, true,
            (Native.KeyClass, "DiskDrive"), (Native.KeyFriendlyName, "SanDisk Ultra USB Device"));
        // This port setting is expected to read as SuperSpeed (5 Gbit/s) for the stick on port 2.
        Machine.stub_port(hub, 2, 1, 3);
        var receiver = Machine.Usb(hub, "VID_046D&PID_C52B", "6&1A2B3C&0&3", 3, true, (Native.KeyCapabilities, 0x10u));
        // Class 03, subclass 01, protocol 01 is the USB HID boot keyboard, and the second child's
        // Mouse class adds the mouse, giving keyboard,mouse.
        Machine.Node(@"HID\VID_046D&PID_C52B&MI_00\7&1&0&0000", receiver, true,
            (Native.KeyCompatibleIds, new[] { @"USB\Class_03&SubClass_01&Prot_01" }));
        Machine.Node(@"HID\VID_046D&PID_C52B&MI_01\7&2&0&0000", receiver, true, (Native.KeyClass, "Mouse"));
        Machine.stub_port(hub, 3, 0, 1);
        Machine.Usb(hub, "VID_FFFE&PID_0001", "A", 4, true,
            (Native.KeyDeviceDesc, "USB Composite Device"), (Native.KeyManufacturer, "(Standard USB Host Controller)"));
        // Not present, so it is left out and three devices are found.
        Machine.Usb(hub, "VID_FFFE&PID_0002", "GONE", 5, false);

        var found = UsbScan.Present().ToDictionary(u => u.Pid);

        Assert.Equal(3, found.Count);
        var s = found["5581"];
        Assert.Equal(("SanDisk Ultra", "SanDisk Corp.", Kind.Storage, "storage"), (s.Name, s.Vendor, s.Kind, s.Functions));
        Assert.Equal((true, "4C530001", "0781:5581:4C530001"), (s.HasSerial, s.Serial, s.Key));
        Assert.Equal(("Port 2", "USB Root Hub (USB 3.0)", "SuperSpeed (5 Gbit/s)"), (s.Port, s.Hub, s.Speed));
        var r = found["C52B"];
        Assert.Equal(("Unifying Receiver", Kind.Keyboard, "keyboard,mouse"), (r.Name, r.Kind, r.Functions));
        // Its instance suffix is not taken as a serial, so the key is only vendor and product.
        Assert.Equal((false, "", "046D:C52B"), (r.HasSerial, r.Serial, r.Key));
        Assert.Equal("Full speed (12 Mbit/s)", r.Speed);
        var o = found["0001"];
        Assert.Equal(("USB Composite Device", "", Kind.Other, ""), (o.Name, o.Vendor, o.Kind, o.Speed));
    }
}
