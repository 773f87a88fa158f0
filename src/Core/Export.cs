using System.Globalization;
using System.IO;

namespace Portside.Core;

/// <summary>
/// Writes what Portside has recorded to spreadsheet files.
///
/// A CSV file is the plainest way to share this.
/// It opens in Excel, in Google Sheets and in any text editor, and it reads the same on every computer,
/// which makes it the right answer when an administrator wants one register of the devices
/// across many PCs, or needs to answer an auditor's question about one building.
///
/// The UTF-8 byte order mark is written with the file.
/// Without it Excel opens the file using the computer's old default code page,
/// and a vendor name with a curly apostrophe in it comes out as what looks like mojibake,
/// which is a bad first impression of a file the recipient did not ask to be given.
///
/// Spreadsheet programs also run a cell that begins with the character '=' as a formula.
/// Every span of text is therefore escaped before it is written:
/// a vendor string that a device reported cannot reach the person reading this file
/// as a working formula.
/// </summary>
public static class Export
{
    /// <summary>Quotes one cell if this needs it, and defuses the ones that could run.</summary>
    private static string Cell(object? value)
    {
        // IFormattable values are written with the invariant culture, so a capacity or a duration
        // reads the same whatever the PC's regional settings, and a decimal comma never splits a
        // cell.
        var text = value switch
        {
            null => "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        // A cell starting with any of these is read as a formula when the file is opened.
        // The apostrophe is the spreadsheet's own way of saying "this is text" and it is not shown.
        if (text.Length > 0 && "=+-@".Contains(text[0]))
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                text = "'" + text;
        // Only a cell holding a comma, a quote or a line break is quoted; inside quotes a quote is
        // doubled, so He said "hi" becomes "He said ""hi""".
        if (!text.Contains(',') && !text.Contains('"') && !text.Contains('\n') && !text.Contains('\r')) return text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Writes the header line and then one line per row, and says how many it wrote.</summary>
    private static int Write(string file, string[] header, IEnumerable<object?[]> rows)
    {
        int n = 0;
        // The encoding with true writes the byte order mark; false as the second argument replaces
        // an existing file rather than appending to it.
        using var f = new StreamWriter(file, false, new System.Text.UTF8Encoding(true));
        // The header goes out unescaped, so its names must stay free of commas and quotes.
        f.WriteLine(string.Join(",", header));
        foreach (var row in rows)
        {
            // Each row must have as many cells as the header, or the columns shift in the
            // spreadsheet.
            f.WriteLine(string.Join(",", row.Select(Cell)));
            n++;
        }
        // The count is data rows only, not the header.
        return n;
    }

    /// <summary>
    /// A missing time becomes an empty cell rather than a zero date.
    /// </summary>
    private static string Time(long? ms) => ms is { } m ? Fmt.Local(m).ToString("yyyy-MM-dd HH:mm:ss") : "";

    /// <summary>Where a figure came from, in the words the history shows.</summary>
    private static string SrcText(string src) => src switch
    {
        "live" => "Recorded live by Portside",
        "windows" => "Windows' own record",
        "estimate" => "Estimate (Portside was not running)",
        "eject" => "Ejected from Portside",
        _ => src,
    };

    /// <summary>
    /// The history, one row per moment a device was connected,
    /// plus one row for each thing Windows recorded about it.
    /// This is the list an auditor or an administrator works from.
    /// </summary>
    public static int History(Db db, string file)
    {
        long now = Fmt.Now;
        // Devices are looked up by id so each session and import row can carry the device's
        // columns; a row whose device is not found is left out.
        var byDevice = db.Devices(now).ToDictionary(d => d.Id);
        var rows = new List<object?[]>();
        foreach (var s in db.Sessions(0, now))
        {
            if (!byDevice.TryGetValue(s.DeviceId, out var d)) continue;
            // A connection with no volumes still gets one row, with the volume columns empty; one
            // with two volumes gives two rows that repeat the connection.
            var volumes = s.Volumes.Count > 0 ? s.Volumes : [null];
            foreach (var v in volumes)
            {
                rows.Add([
                    "Connection",
                    Time(s.ConnectTs),
                    Time(s.DisconnectTs),
                    s.DisconnectTs is { } off ? (off - s.ConnectTs) / 1000 : (object)"",
                    d.Display, d.Vendor, Kind.Describe(d.Kind, d.Functions, d.Detail),
                    d.Vid, d.Pid, d.Serial,
                    s.Port, s.Hub, s.Speed, s.Locked ? "yes" : "no",
                    v?.Letter ?? "", v?.Label ?? "", v?.Fs ?? "", v?.Capacity ?? (object)"", v?.FreeConnect ?? (object)"",
                    v?.FreeLast ?? (object)"",
                    SrcText(s.ConnectSrc),
                    s.DisconnectTs is null ? "Still connected" : SrcText(s.DisconnectSrc),
                ]);
            }
        }
        // Import rows must fill the same 22 columns as connection rows, in the same order, with
        // the detail under the file system column.
        foreach (var r in db.Imports(0))
        {
            if (!byDevice.TryGetValue(r.DeviceId, out var d)) continue;
            rows.Add([
                ImportRow.Say(r.What), Time(r.Ts), "", "",
                d.Display, d.Vendor, Kind.Describe(d.Kind, d.Functions, d.Detail),
                d.Vid, d.Pid, d.Serial,
                "", "", "", "", "", "", r.Detail, "", "", "",
                r.Source, "",
            ]);
        }
        // The header order has to match the cell order built above, column for column.
        return Write(file, [
            "Record", "Connected", "Disconnected", "Duration (seconds)", "Device", "Vendor", "Type",
            "Vendor ID", "Product ID", "Serial number", "Port", "Hub", "Speed", "PC locked",
            "Drive", "Volume label", "File system", "Capacity (bytes)",
            "Free at connect (bytes)", "Free at disconnect (bytes)",
            "Source of the time", "Source of the disconnect time",
        ], rows);
    }

    /// <summary>One row per device, with what Windows said about it and what the recorder learned.</summary>
    public static int Devices(Db db, string file)
    {
        long now = Fmt.Now;
        // First and last seen are shown empty when zero, meaning Portside itself never saw the
        // device; TotalMs / 1000 drops the fraction, so 1999 ms is 1 second.
        var rows = db.Devices(now).Select(d => new object?[]
        {
            d.Display, d.Name, d.Vendor, Kind.Name(d.Kind), d.Functions,
            d.Vid, d.Pid, d.Serial, d.HasSerial ? "yes" : "no",
            Review.Name(d.Status),
            d.FirstSeen > 0 ? Time(d.FirstSeen) : "", Time(d.FirstInstalled), d.LastSeen > 0 ? Time(d.LastSeen) : "",
            d.Connections, d.TotalMs / 1000, d.Connected ? "yes" : "no",
            d.AlertDisconnect ? "yes" : "no",
        });
        return Write(file, [
            "Device", "Name from the device", "Vendor", "Type", "Functions",
            "Vendor ID", "Product ID", "Serial number", "Has a serial number",
            "Status",
            "First seen by Portside", "First installed (Windows' records)", "Last seen by Portside",
            "Connections recorded", "Total time connected (seconds)", "Connected now", "Alert when disconnected",
        ], rows);
    }
}
