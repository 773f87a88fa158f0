using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Portside.Core;

/// <summary>
/// Turns the numbers a device reports about itself into names. The list is the one the Linux
/// USB project publishes, shipped compressed with the program; without it
/// the screen falls back on what the device reports about itself, which is often only a generic
/// driver's idea of the product.
/// </summary>
public static class UsbIds
{
    private static readonly Lazy<Dictionary<string, (string Name, Dictionary<string, string> Products)>>
        List = new(Load);

    private static Dictionary<string, (string Name, Dictionary<string, string> Products)> Load()
    {
        var map = new Dictionary<string, (string, Dictionary<string, string>)>(
            StringComparer.OrdinalIgnoreCase);
        try
        {
            using var zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("usb.ids.gz")!;
            using var reader = new StreamReader(new GZipStream(zip, CompressionMode.Decompress), Encoding.UTF8);
            Dictionary<string, string>? products = null;
            while (reader.ReadLine() is { } line)
            {
                // Shorter lines cannot hold an ID and a name, and indexing them would throw.
                if (line.Length < 7)
                    continue;
                // A single tab marks a product line under the last vendor; a double tab marks
                // deeper entries, which are skipped.
                if (line[0] == '\t')
                {
                    // Product lines are tab, four hex digits, two spaces, name, so the ID sits at
                    // 1..5 and the name starts at 7.
                    if (line[1] != '\t' && products != null)
                        products[line[1..5]] = line[7..].Trim();
                }
                else
                {
                    products = new(StringComparer.OrdinalIgnoreCase);
                    // Vendor lines are four hex digits, two spaces and the name, e.g. "1d6b  Linux
                    // Foundation" gives key "1d6b".
                    map[line[..4]] = (line[6..].Trim(), products);
                }
            }
        }
        catch (Exception e)
        {
            // On a missing or broken resource the entries read so far are kept and lookups return
            // the empty string.
            Log.Write("USB ID list: " + e.Message);
        }
        return map;
    }

    /// <summary>The number of makers the list knows.</summary>
    public static int Vendors => List.Value.Count;
    public static string Vendor(string vid) => List.Value.TryGetValue(vid, out var v) ? v.Name : "";
    public static string Product(string vid, string pid) =>
        List.Value.TryGetValue(vid, out var v) && v.Products.TryGetValue(pid, out var p) ? p : "";
}
