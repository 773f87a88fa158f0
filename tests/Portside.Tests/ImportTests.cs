/*
 * Feeds Importer a device tree built with Machine and a setupapi log for one stick, then checks
 * that each Windows date is stored once, the earliest install date wins, a Delete Device entry
 * creates its own device, and a second run imports nothing.
 */
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class ImportTests
{
    /// <summary>
    /// 10:00 local time; the test expects the log's section times to be read the same way, so
    /// Fmt.Unix of Day(1, 8) matches the 2024/01/08 entry.
    /// </summary>
    private static DateTime Day(int month, int day) => new(2024, month, day, 10, 0, 0, DateTimeKind.Local);

    [Fact]
    public void Windows_records_are_imported_once_with_the_earliest_install_date()
    {
        using var t = new TempData();
        var hub = Machine.Reset();
        var stick = Machine.Usb(hub, "VID_0781&PID_5581", "4C530001", 2, false, (Native.KeyCapabilities, 0x10u),
            (Native.KeyFirstInstallDate, Day(1, 10).ToUniversalTime()), (Native.KeyLastArrivalDate, Day(3, 1).ToUniversalTime()),
            (Native.KeyLastRemovalDate, Day(3, 2).ToUniversalTime()));
        Machine.Node(@"USBSTOR\DISK&VEN_SANDISK&PROD_ULTRA\4C530001&0", 0, false,
            (Native.KeyFirstInstallDate, Day(1, 9).ToUniversalTime()), (Native.KeyFriendlyName, "SanDisk Ultra USB Device"));
        // On Linux the Windows folder is "", so the log is read from INF/ under the current directory.
        Directory.CreateDirectory(Path.Combine(t.Dir, "INF"));
        File.WriteAllLines(Path.Combine(t.Dir, "INF", "setupapi.dev.log"),
        [
            @">>>  [Device Install (Hardware initiated) - USB\VID_0781&PID_5581\4C530001]",
            ">>>  Section start 2024/02/08 10:00:00.000",
            "<<<  Section end 2024/02/08 10:00:01.000",
            @">>>  [Device Install (Hardware initiated) - USB\VID_0781&PID_5581\4c530001]",
            ">>>  Section start 2024/01/08 10:00:00.000",
            @">>>  [Delete Device - USB\VID_1234&PID_0001\XYZ]",
            ">>>  Section start 2024/05/01 12:00:00.000",
            @">>>  [Device Install (Hardware initiated) - PCI\VEN_8086&DEV_1234\0]",
            ">>>  Section start 2023/01/01 10:00:00.000",
        ]);
        var cwd = Directory.GetCurrentDirectory();
        // Importer reads INF from the current directory here; the finally puts the old directory
        // back for the tests that follow.
        Directory.SetCurrentDirectory(t.Dir);
        try
        {
            var stats = Importer.Run(t.Db);

            // Three registry dates, one USBSTOR date and two log devices: 3 + 1 + 2 gives the 6
            // imports counted at the end.
            Assert.Equal((1, 3, 1, 2), (stats.Devices, stats.Registry, stats.Usbstor, stats.SetupLog));
            var device = t.Db.DeviceByKey("0781:5581:4C530001")!;
            // The earliest of the registry's Jan 10, USBSTOR's Jan 9 and the log's Feb 8 and Jan 8
            // is Jan 8.
            Assert.Equal(Fmt.Unix(Day(1, 8)), device.FirstInstalled);
            Assert.Equal(0, device.FirstSeen);
            var imports = t.Db.Imports(device.Id).Select(i => (i.What, i.Source, i.Detail, i.Ts)).ToList();
            Assert.Contains(("first_installed", Importer.SrcUsbstor, "SanDisk Ultra", Fmt.Unix(Day(1, 9))), imports);
            Assert.Contains(("last_removal", Importer.SrcUsb, "", Fmt.Unix(Day(3, 2))), imports);
            Assert.Equal(Fmt.Unix(Day(1, 8)), Assert.Single(imports, i => i.Source == Importer.SrcSetupLog).Ts);
            var deleted = t.Db.DeviceByKey("1234:0001:XYZ")!;
            Assert.Equal("deleted", Assert.Single(t.Db.Imports(deleted.Id)).What);

            var again = Importer.Run(t.Db);
            Assert.Equal((0, 0, 0), (again.Registry, again.Usbstor, again.SetupLog));
            Assert.Equal(6, t.Db.Imports().Count);
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }
}
