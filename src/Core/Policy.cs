using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;

namespace Portside.Core;

/// <summary>
/// The Windows group policy that refuses for USB storage devices: exactly the settings the
/// "USB storage (group policy)" check and its fix button read and set. They live under
/// SOFTWARE\Policies, which only an administrator may write, so the owner is asked for rights
/// once in a copy of Portside that has them; the ordinary copy never writes a single one. Turning
/// the block off puts the settings back exactly as they were before Portside touched them.
/// </summary>
public static class Policy
{
    private const string Removable = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices";
    private const string Disks = Removable + @"\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
    private const string Backup = @"SOFTWARE\Portside\UsbStoragePolicy";
    private static readonly string[] Values = ["Deny_Read", "Deny_Write"];

    /// <summary>
    /// The 64-bit view is forced so a 32-bit process would not be redirected to the WOW6432Node
    /// copy.
    /// </summary>
    private static RegistryKey Root() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
        RegistryView.Registry64);

    public sealed record State(bool DenyRead, bool DenyWrite, bool ByPortside,
        bool Block, bool ReadOnly)
    {
        /// <summary>
        /// True when a deny setting is on but no Portside backup exists, meaning another tool or
        /// administrator set it.
        /// </summary>
        public bool SetElsewhere => !ByPortside && (DenyRead || DenyWrite);
    }

    /// <summary>What the policy says right now; settings made elsewhere count too.</summary>
    public static State Read()
    {
        try
        {
            using var root = Root();
            using var disks = root.OpenSubKey(Disks);
            using var backup = root.OpenSubKey(Backup);
            bool denyRead = disks?.GetValue("Deny_Read") is int d && d != 0;
            bool denyWrite = disks?.GetValue("Deny_Write") is int w && w != 0;
            return new State(denyRead, denyWrite, backup != null,
                backup?.GetValue("Block") is int b && b != 0,
                backup?.GetValue("ReadOnly") is int r && r != 0);
        }
        catch (Exception e)
        {
            Log.Write("USB storage policy, reading: " + e.Message);
            // Any failure to read reports everything off rather than throwing to the caller.
            return new State(false, false, false, false, false);
        }
    }

    /// <summary>
    /// Makes the two settings as asked, keeping the original keys and values in a backup the
    /// first time, so that withdrawing the block gives back exactly what was there before.
    /// </summary>
    public static void Apply(bool block, bool readOnly)
    {
        using var root = Root();
        if (!block && !readOnly)
        {
            Restore(root);
            return;
        }
        // Whether the parent key existed is noted now, before CreateSubKey below makes it, so
        // Restore knows whether to remove it.
        using var wasSet = root.OpenSubKey(Removable);
        using var key = root.OpenSubKey(Disks);
        // The backup is taken only when none exists yet, so a second change never overwrites the
        // true original with Portside's own values.
        using var backup = root.OpenSubKey(Backup, true) ??
            Remember(root, wasSet != null, key);
        using var disks = root.CreateSubKey(Disks, true)!;
        // Deny_Write is set for both modes; a block without read-only still denies writing, and
        // only Deny_Read differs between them.
        disks.SetValue("Deny_Write", 1, RegistryValueKind.DWord);
        if (block)
            disks.SetValue("Deny_Read", 1, RegistryValueKind.DWord);
        else
            PutBack(backup, disks, "Deny_Read");
        backup.SetValue("Block", block ? 1 : 0, RegistryValueKind.DWord);
        backup.SetValue("ReadOnly", readOnly ? 1 : 0, RegistryValueKind.DWord);
        Log.Write($"USB storage policy set: block {(block ? "on" : "off")}, read-only " +
                  $"{(readOnly ? "on" : "off")}.");
    }

    /// <summary>Writes the original setting away, marked with whether it existed at all.</summary>
    private static RegistryKey Remember(RegistryKey root, bool parentExisted,
        RegistryKey? disks)
    {
        var backup = root.CreateSubKey(Backup, true)!;
        backup.SetValue("ParentExisted", parentExisted ? 1 : 0, RegistryValueKind.DWord);
        backup.SetValue("KeyExisted", disks != null ? 1 : 0, RegistryValueKind.DWord);
        foreach (var name in Values)
        {
            // Environment names are kept unexpanded so an expandable string is saved exactly as
            // written.
            object? value = disks?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            backup.SetValue(name + ".Existed", value != null ? 1 : 0, RegistryValueKind.DWord);
            if (value != null)
                backup.SetValue(name + ".Original", value, disks!.GetValueKind(name));
        }
        backup.SetValue("SavedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Log.Write("USB storage policy: the original setting was recorded before the first change.");
        return backup;
    }

    /// <summary>Sets one value back as it was, or removes it if it was not there at all.</summary>
    private static void PutBack(RegistryKey backup, RegistryKey disks, string name)
    {
        // A value counts as original only if it was marked as existing and its copy is still
        // there; otherwise it is deleted, so a value Portside added never stays behind.
        if (backup.GetValue(name + ".Existed") is int existed && existed != 0 &&
            backup.GetValue(name + ".Original", null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) is { } original)
        {
            // The original kind is reused, so a string or binary value comes back as that kind
            // rather than as a DWord.
            disks.SetValue(name, original, backup.GetValueKind(name + ".Original"));
        }
        else
            disks.DeleteValue(name, false);
    }

    /// <summary>
    /// Gives back what was there, including the keys Portside made and that are now empty, so
    /// that nothing of Portside remains and Windows is as it was before.
    /// </summary>
    private static void Restore(RegistryKey root)
    {
        using (var backup = root.OpenSubKey(Backup))
        {
            if (backup is null)
                return;
            bool keyExisted = backup.GetValue("KeyExisted") is int key && key != 0;
            bool parentExisted = backup.GetValue("ParentExisted") is int parent && parent != 0;
            // CreateSubKey recreates the key if someone deleted it, so PutBack always has
            // somewhere to write; empty keys are then removed below.
            using (var disks = root.CreateSubKey(Disks, true)!)
                foreach (var name in Values)
                    PutBack(backup, disks, name);
            // Children go before parents: Removable can only be empty once Disks is gone.
            if (!keyExisted)
                DeleteIfEmpty(root, Disks);
            if (!parentExisted)
                DeleteIfEmpty(root, Removable);
        }
        // The backup is dropped only after every value is back; its using block has closed it
        // first.
        root.DeleteSubKeyTree(Backup, false);
        DeleteIfEmpty(root, @"SOFTWARE\Portside");
        Log.Write("USB storage policy put back exactly as it was before Portside changed it.");
    }

    /// <summary>Removes a key Portside made if nothing is left in it from anyone else.</summary>
    private static void DeleteIfEmpty(RegistryKey root, string path)
    {
        using (var key = root.OpenSubKey(path))
        {
            // A key holding anything, even from another source, is left in place.
            if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0)
                return;
        }
        root.DeleteSubKey(path, false);
    }

    /// <summary>
    /// Asks for administrator rights and, on a yes, makes the change in the policy and leaves a
    /// note in the shared area — the standing process has no rights to write a single key.
    /// Returns what the owner should be told, or the empty string when it went through.
    /// </summary>
    public static string Request(bool block, bool readOnly)
    {
        try
        {
            // The data folder is passed with no trailing backslash, since a backslash before the
            // closing quote would escape it in the argument string.
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--policy " + (block ? "block" : "allow") + " " +
                            (readOnly ? "readonly" : "writable") + " --data \"" +
                            Paths.DataDir.TrimEnd('\\') + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(start);
            if (process is null)
                return "The administrator copy could not be started.";
            process.WaitForExit();
            // Exit code 0 yields the empty string, which the caller takes as success.
            return process.ExitCode switch
            {
                0 => "",
                2 => "The trial has ended and this PC has no licence, so the switch can only " +
                     "be turned off.",
                _ => "The change could not be made. See the log file for the reason.",
            };
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return "Nothing was changed: the administrator prompt was declined.";
        }
        catch (Exception e)
        {
            Log.Write("USB storage policy, asking for an administrator: " + e.Message);
            return "The administrator prompt could not be shown: " + e.Message;
        }
    }
}
