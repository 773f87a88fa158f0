/*
 * Builds one device with a formula-like name and a vendor holding a comma and quotes, gives it a
 * two-volume session and one import, then exports history and devices and checks the CSV bytes and
 * escaping.
 */
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class ExportTests
{
    [Fact]
    public void History_and_devices_are_written_as_safe_csv()
    {
        using var t = new TempData();
        var info = TempData.Info("0781", "5581", "4C53", "storage", "=HYPERLINK(\"x\")");
        info.Vendor = "Ink, \"Best\"";
        var d = t.Db.SaveDevice(info, 1000).Device;
        // Two volumes on one session are expected to give two history rows, E: then F:, so with
        // the import row History reports 3 records.
        t.Db.OpenSession(new Session
        {
            DeviceId = d.Id, InstanceId = info.InstanceId, ConnectTs = 1000,
            Volumes = [new Vol { Letter = "E:", Capacity = 100 }, new Vol { Letter = "F:", Capacity = 200 }],
        });
        t.Db.AddImport(d.Id, 500, "first_installed", Importer.SrcUsbstor, "Cruzer");
        var history = Path.Combine(t.Dir, "history.csv");
        var devices = Path.Combine(t.Dir, "devices.csv");

        Assert.Equal(3, Export.History(t.Db, history));
        Assert.Equal(1, Export.Devices(t.Db, devices));

        var bytes = File.ReadAllBytes(history);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllLines(history);
        Assert.StartsWith("Record,Connected,Disconnected,", lines[0]);
        Assert.Equal(22, lines[0].Split(',').Length);
        // A leading = gets an apostrophe, inner quotes are doubled and the whole field is quoted.
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\"", lines[1]);
        Assert.Contains("\"Ink, \"\"Best\"\"\"", lines[1]);
        Assert.Contains(",E:,", lines[1]);
        Assert.Contains(",F:,", lines[2]);
        Assert.StartsWith("First installed,", lines[3]);
        Assert.Contains(",Cruzer,", lines[3]);
        // The import row ends with its source followed by one empty field.
        Assert.EndsWith(Importer.SrcUsbstor + ",", lines[3]);

        var device = File.ReadAllLines(devices);
        Assert.StartsWith("Device,Name from the device,", device[0]);
        Assert.StartsWith("\"'=HYPERLINK(", device[1]);
    }
}
