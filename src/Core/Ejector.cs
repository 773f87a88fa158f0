using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Portside.Core;

/// <summary>
/// Removes a device by asking Windows to eject it,
/// which is the same as "Eject" in File Explorer:
/// the volume is dismounted and the drivers are told the device is going away,
/// so it can be taken without being switched off.
/// It is never forced: a refusal is Windows's answer,
/// and Windows refuses when something still has a file open on the device,
/// which is exactly the case that would corrupt a flash drive if overridden.
/// </summary>
public static class Ejector
{
    // PNP_VETO_TYPE values Windows answers an eject with.
    private const int VetoPendingClose = 2, VetoWindowsApp = 3, VetoWindowsService = 4, VetoOutstandingOpen = 5,
        VetoDevice = 6, VetoDriver = 7, VetoInsufficientRights = 12, VetoAlreadyRemoved = 13;

    /// <summary>
    /// Returns whether the device was removed and the reason when it was not.
    /// The reason is for the user, so it names what Windows said rather than a number.
    /// </summary>
    public static (bool ok, string reason) Eject(string instanceId, List<string> letters)
    {
        // A device Windows cannot find as present is taken as already ejected and reported as a
        // success.
        if (Native.CM_Locate_DevNodeW(out uint dn, instanceId, Native.CM_LOCATE_DEVNODE_NORMAL) != Native.CR_SUCCESS)
            return (true, ""); // already gone
        // Two seconds are allowed back so that a log entry written with a slightly early time is
        // still found.
        var since = DateTime.UtcNow.AddSeconds(-2);
        var veto = new StringBuilder(520);
        // Windows answers with the kind of refusal, and the program that is holding the device open
        // is named from the log Windows writes at the same moment, or from the processes running from the volume.
        if (Native.CM_Request_Device_EjectW(dn, out int vetoType, veto, Native.MAX_PATH, 0) == Native.CR_SUCCESS && vetoType == Native.PNP_VetoTypeUnknown)
            return (true, "");
        // The logged holder comes first, then a process running from the volume, then the name
        // Windows gave, but that name only for an app or a service veto.
        var from = Holder(instanceId, since) ?? RunningFrom(letters)
            ?? ((vetoType is VetoWindowsApp or VetoWindowsService && veto.Length > 0) ? veto.ToString() : "");
        string what = vetoType switch
        {
            VetoWindowsApp => "a program is using it",
            VetoWindowsService => "a Windows service is using it",
            VetoPendingClose or VetoOutstandingOpen => "something still has it open",
            VetoDevice or VetoDriver => "a device or driver refused",
            VetoInsufficientRights => "this account is not allowed to eject it",
            VetoAlreadyRemoved => "it has already been removed",
            _ => "Windows refused",
        };
        return (false, from != ""
            ? $"Windows would not eject it: {from} is holding it open. Close that program and try again."
            : $"Windows would not eject it: {what}. Close anything using the drive and try again.");
    }

    /// <summary>
    /// The program Windows named in the Kernel-PnP log entry (event 225)
    /// it wrote when the eject of this device was refused.
    /// </summary>
    private static string? Holder(string instanceId, DateTime sinceUtc)
    {
        try
        {
            string query = string.Create(CultureInfo.InvariantCulture, $"*[System[Provider[@Name='Microsoft-Windows-Kernel-PnP'] and (EventID=225) and TimeCreated[@SystemTime>='{sinceUtc:yyyy-MM-ddTHH:mm:ss.000Z}']]]");
            // Four tries 250 ms apart allow the log up to about a second to appear.
            for (int pings = 0; pings < 4; pings++) // the log is written a moment after Windows answers
            {
                var q = new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true };
                using var reader = new EventLogReader(q);
                while (reader.ReadEvent() is { } e)
                    using (e)
                    {
                        var values = e.Properties.Select(p => p.Value?.ToString() ?? "").ToList();
                        // An entry about another device's eject says nothing of this one.
                        if (!values.Contains(instanceId, StringComparer.OrdinalIgnoreCase)) continue;
                        // Only entries that name an .exe are used; the first such value is the
                        // program.
                        if (values.FirstOrDefault(v => v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) is not { } app) continue;
                        // The program's file name, with the process id Windows logged beside it.
                        string program = app[(app.LastIndexOf('\\') + 1)..];
                        // The process id is the first positive whole number other than the
                        // program's path.
                        string? pid = values.FirstOrDefault(v => v != app && int.TryParse(v, out int n) && n > 0);
                        return pid is not null ? $"{program} (process {pid})" : program;
                    }
                Thread.Sleep(250);
            }
        }
        catch (Exception e) { Log.Write("Eject, reading who refused: " + e.Message); }
        return null;
    }

    /// <summary>
    /// A program still running from the volume, used when Windows has not logged who refused,
    /// which is the same report a removal tool gives and the right one to start from.
    /// </summary>
    private static string? RunningFrom(List<string> letters)
    {
        if (letters.Count == 0) return null;
        foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    // Reading MainModule throws for a protected or an exiting process; that throw
                    // is caught and the process skipped.
                    if (p.MainModule?.FileName is { } file && letters.Any(l => file.StartsWith(l, StringComparison.OrdinalIgnoreCase)))
                        return $"{Path.GetFileName(file)} (process {p.Id})";
                }
                catch { /* a process that will not say where it came from */ }
        return null;
    }
}
