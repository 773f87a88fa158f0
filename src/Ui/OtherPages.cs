/*
 * Two pages: one ejects attached storage devices and shows and flips the removable-storage policy,
 * the other edits alert, hour, theme and start-up settings and shows a summary of the
 * installation. Both pages follow the same cycle: Shown resets cached state, and Update redraws
 * only when LiveData.Rev differs from the revision last drawn. Slow work, such as an eject, a
 * policy change or a reread of Windows' records, runs on Task.Run. Its result is written to the
 * controls after the await, back on the UI thread. Before each save the stored settings are loaded
 * fresh, so fields this page does not edit are kept.
 */
namespace Portside.Ui;

using Portside.Core;
using static Portside.Core.Policy;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Controls — the two things Windows itself has always provided, presented so a person does
/// not have to remember where they live:
///
///   safely eject a storage device — the same request as "Safely remove hardware"; and
///   USB storage blocked / read-only — sets Windows' own removable-storage policy, for every user, which
///     is how Windows administrators have always done it.
///
/// The policy change needs an administrator, so Windows asks for approval each time
/// and says so plainly; Portside never goes around that prompt.
/// </summary>
public sealed class ControlsPage : PageBase
{
    /// <summary>
    /// Holds one row per attached storage device and is rebuilt from scratch by RenderEject on each
    /// new revision.
    /// </summary>
    readonly StackPanel _eject = new();
    readonly TextBlock _policyState = Kit.T("", 13.5, bold: true, wrap: true),
                       _policyNote = Kit.T("", 12.5, fg: Kit.Dim, wrap: true);
    readonly Button _block = new() { MinWidth = 150 }, _readOnly = new() { MinWidth = 150 };
    readonly TextBlock _blockText = Kit.T("", 13, wrap: true), _readOnlyText = Kit.T("", 13, wrap: true);
    /// <summary>
    /// Last eject message per device instance id, kept so the message survives the row being
    /// rebuilt on the next revision; entries are never removed.
    /// </summary>
    readonly Dictionary<string, string> _ejectNotes = new();
    /// <summary>
    /// The buttons build their request from these flags, so this must hold the current policy when
    /// Switch runs.
    /// </summary>
    State _policy = Policy.Read();
    /// <summary>
    /// Revision last drawn; Shown sets it to -1 so the next Update redraws the list unless the
    /// revision is itself -1.
    /// </summary>
    int _rev = -1;
    /// <summary>
    /// LiveData.Now of the last policy read; Shown zeroes it so the next Update rereads.
    /// </summary>
    long _policyRead;
    /// <summary>
    /// Set while a policy change is in flight: it blocks a second Switch and keeps the timed reread
    /// in Update from replacing _policy mid-change.
    /// </summary>
    bool _busy;
    LiveData? _last;

    public override string Title => "Controls";

    public ControlsPage()
    {
        // Each button asks for a target pair, flipping its own flag and keeping the other; with
        // Block off and ReadOnly on, the block button requests (true, true).
        _block.Click += async (_, _) => await Switch(!_policy.Block, _policy.ReadOnly, "Block USB storage");
        _readOnly.Click += async (_, _) => await Switch(_policy.Block, !_policy.ReadOnly, "USB storage read-only");

        Content = Kit.Stack(14,
            Kit.Titled("Safely eject a storage device", Kit.Stack(10,
                _eject,
                Kit.T("This is the same request as Windows' own \"Safely remove hardware\". If Windows refuses, Portside names the program that is holding the drive open when Windows says which it is.",
                    12, fg: Kit.Faint, wrap: true))),
            Kit.Titled("USB storage switches", Kit.Stack(0,
                _policyState,
                new Border { Height = 14 }, Row(_blockText, _block), Row(_readOnlyText, _readOnly), _policyNote,
                new Border { Height = 10 },
                Kit.T("Both switches set Windows' own policy for removable disks (\"Removable Disks: Deny read access\" and \"Deny write access\"), for every user of this PC. Keyboards, mice, phones, audio devices and everything else that is not a removable disk are never affected.",
                    12, fg: Kit.Faint, wrap: true),
                new Border { Height = 6 },
                Kit.T("Changing the policy needs an administrator, so Windows shows its approval prompt each time; Portside never goes around it. Before its first change Portside records the setting that was there, and switching both off puts that back exactly. A drive that is already plugged in may need to be unplugged and plugged in again before the change applies to it.",
                    12, fg: Kit.Faint, wrap: true))));
    }

    public override void Shown()
    {
        _rev = -1;
        _policyRead = 0;
        _policyNote.Text = "";
    }

    /// <summary>
    /// The policy check runs on its own timer, ahead of the revision test, so outside policy
    /// changes appear even when no device has changed.
    /// </summary>
    public override void Update(LiveData d)
    {
        _last = d;
        // Reread the policy about every five seconds — it can also be changed outside Portside,
        // and Portside must not show a stale answer.
        if (d.Now - _policyRead > 5000 && !_busy)
        {
            _policyRead = d.Now;
            _policy = Policy.Read();
            RenderPolicy();
        }
        // Only the eject list depends on the revision, so an unchanged revision stops here after
        // the policy check.
        if (d.Rev == _rev) return;
        _rev = d.Rev;

        RenderEject();
    }

    void RenderEject()
    {
        _eject.Children.Clear();
        // _last is null until the first Update, which gives an empty list and the "no storage"
        // message. A device counts if any kind Kind.Split returns is Storage, so a composite
        // device with a storage function is listed too.
        var storage = (_last?.Connected ?? [])
            .Where(a => Kind.Split(a.Device.Functions).Contains(Kind.Storage)).ToList();
        if (storage.Count == 0)
        {
            _eject.Children.Add(Kit.T("No storage device is attached.",
                13, fg: Kit.Dim));
            return;
        }
        foreach (var a in storage)
        {
            // Volumes E and F give "E F" and a name ending "(E F)"; with no volumes the
            // parentheses are left out.
            var letters = string.Join(" ", a.Session.Volumes.Select(v => v.Letter));
            var name = Kit.T(a.Device.Display + (letters != "" ? "  (" + letters + ")" : ""), 13.5);
            var note = Kit.T(_ejectNotes.GetValueOrDefault(a.InstanceId, ""), 12.5,
                fg: Kit.Bad, wrap: true);
            note.Margin = new Thickness(14, 0, 0, 0);
            // Declared before assignment so the click lambda can refer to its own button; it is
            // assigned before any click can run.
            Button? button = null;
            button = Kit.Btn("Eject safely", async () =>
            {
                // Disabled for the whole request so the same device cannot be sent a second eject
                // while the first is pending.
                button!.IsEnabled = false;
                note.Foreground = Kit.Dim;
                note.Text = "Asking Windows to eject it…";
                var (ok, message) =
                    await Task.Run(() => App.Watch!.Eject(a.InstanceId));
                note.Foreground = ok ? Kit.Good : Kit.Bad;
                // Stored by instance id so the message reappears when the next revision rebuilds
                // this row.
                note.Text = _ejectNotes[a.InstanceId] = message;
                button.IsEnabled = true;
            });
            // The button and the name dock left in that order; the note, added last without a
            // dock, fills the remaining width.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(button, Dock.Left);
            row.Children.Add(button);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(name);
            note.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(note);
            _eject.Children.Add(row);
        }
    }

    void RenderPolicy()
    {
        var p = _policy;
        // Block is tested before ReadOnly, then SetElsewhere. A policy set elsewhere with both
        // DenyRead and DenyWrite reads "reading and writing are denied"; with DenyWrite alone it
        // reads "writing is denied".
        _policyState.Text = p.Block
            ? "USB storage is blocked on this PC. Portside switched it on."
            : p.ReadOnly
                ? "USB storage is read-only on this PC. Portside switched it on."
                : p.SetElsewhere
                    ? "Windows' policy for removable disks is already set on this PC, not by Portside (" +
                      (p.DenyRead ? "reading" + (p.DenyWrite ? " and writing are" : " is") :
                                    "writing is") + " denied). Portside leaves it as it is unless you use a " +
                      "switch below, and would put this setting back afterwards."
                    : "USB storage works normally on this PC. Neither switch is on.";
        _policyState.Foreground = p.Block || p.ReadOnly ? Kit.Watch : Kit.Fg;
        _blockText.Text = "Block USB storage: removable drives can be plugged in but cannot be read or written." +
                          (p.Block ? "  On." : "");
        _readOnlyText.Text = "USB storage read-only: removable drives can be read but nothing can be written to them." +
                          (p.ReadOnly ? "  On." : p.Block ? "  (Covered by the block while that is on.)" : "");
        _block.Content = p.Block ? "Switch off…" : "Switch on…";
        _readOnly.Content = p.ReadOnly ? "Switch off…" : "Switch on…";
    }

    /// <summary>
    /// Takes the wanted final state of both flags, not a toggle, and passes it to Policy.Request as
    /// a pair.
    /// </summary>
    async Task Switch(bool block, bool readOnly, string what)
    {
        if (_busy) return;

        // True when the request sets a flag that is not yet set. With Block on, the read-only
        // button asks for (true, true), which counts as turning on. With both on, switching Block
        // off asks for (false, true): no new flag, and no restore line, since ReadOnly stays.
        var turningOn = (block && !_policy.Block) || (readOnly && !_policy.ReadOnly);
        var text = turningOn
            ? $"Switch \"{what}\" on for every user of this PC?\n\n" +
              "Windows will ask for an administrator's approval. Portside records the current setting first " +
              "so it can be put back exactly."
            : $"Switch \"{what}\" off?\n\nWindows will ask for an administrator's approval." +
              (!block && !readOnly ? " The setting from before Portside changed it is put back exactly." : "");
        // Cancelling returns before _busy is set, so nothing is requested or redrawn.
        if (MessageBox.Show(Window.GetWindow(this), text, "Portside",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;

        _busy = true;
        _policyNote.Foreground = Kit.Dim;
        _policyNote.Text = "Waiting for the administrator approval…";
        // An empty string means success; any other text is the error shown in the note.
        var error = await Task.Run(() => Policy.Request(block, readOnly));
        // Cleared before the reread. The policy is reread whether or not the request succeeded, so
        // the page shows the state actually in force rather than the one asked for.
        _busy = false;
        _policy = Policy.Read();
        RenderPolicy();
        _policyNote.Foreground = error == "" ? Kit.Good : Kit.Bad;
        _policyNote.Text = error != "" ? error
            : !block && !readOnly ? "Done. The setting from before Portside changed it is back in place."
            : "Done. Unplug and plug in any drive that is already attached for the change to apply to it.";
    }

    // Layout helper: a setting's explanation and its switch side by side, the switch under the
    // other holding the same column in both rows.
    internal static Grid Row(TextBlock text, Button button)
    {
        // The first column keeps the default star width and takes the spare space; the auto column
        // fits the button. Both buttons share MinWidth 150, so they line up across the two rows.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 0, 16, 0);
        grid.Children.Add(text);
        Grid.SetColumn(button, 1);
        button.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(button);
        return grid;
    }
}

/// <summary>
/// Settings controls are filled from stored settings in Shown and written back only by Save, except
/// the theme and start-up, which apply at once.
/// </summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// _full's label ends with "from" because Line places the percent box and "percent used" after
    /// it.
    /// </summary>
    readonly CheckBox _new = Kit.Check("A device never seen before is connected (with Mark as known and Review buttons)"),
        _security = Kit.Check("A new keyboard, keyboard-and-mouse combination or network adapter appears (security notice)"),
        _locked = Kit.Check("A storage device is connected while the PC is locked"),
        _disconnect = Kit.Check("A device I chose is disconnected (choose them on each device's card)"),
        _full = Kit.Check("A storage device is nearly full, from"),
        _autostart = Kit.Check("Start Portside in the notification area when I sign in");
    readonly TextBox _percent = new() { Width = 52 }, _quietFrom = new() { Width = 46 },
        _quietTo = new() { Width = 46 };
    readonly TextBlock _saved = Kit.T("", 12.5, fg: Kit.Good, wrap: true),
        _importNote = Kit.T("", 12.5, fg: Kit.Dim, wrap: true);
    readonly StackPanel _themes;
    readonly Table _about = new(("", 1, false), ("", 3, false));
    readonly Button _import = new() { Content = "Read Windows' records again", HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// False while Shown fills the controls, so the theme pill checked there does not trigger a
    /// save from PickTheme.
    /// </summary>
    bool _loaded;
    int _rev = -1;

    public override string Title => "Settings";

    /// <summary>
    /// Index order matches the pill values 0, 1 and 2 given to Kit.Pills, so a choice indexes
    /// straight into this array.
    /// </summary>
    static readonly string[] ThemeNames = ["system", "light", "dark"];

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        // The button stays disabled during the import. A failure is shown as text rather than
        // thrown, so the button is re-enabled on both paths.
        _import.Click += async (_, _) =>
        {
            _import.IsEnabled = false;
            _importNote.Text = "Reading Windows' records…";
            try
            {
                var stats = await Task.Run(() => Importer.Run(App.Data!));
                // Touch makes the pages reload with the new records.
                App.Touch();
                // The reported total is the sum of the four source counts in the stats.
                _importNote.Text = $"Done. {stats.Registry + stats.Usbstor + stats.SetupLog + stats.EventLog:N0} new dated records " +
                                   "were added; nothing already recorded was changed or duplicated.";
            }
            catch (Exception e) { _importNote.Text = "Could not read them: " + e.Message; }
            _import.IsEnabled = true;
        };
        // Written to the registry at once on click; Save does not touch start-up.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;

        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, PickTheme);

        Content = Kit.Stack(14,
            Kit.Titled("Alerts: tell me with a Windows notification when", Kit.Stack(0,
                Line(_new), Line(_security), Line(_locked), Line(_disconnect),
                Line(_full, _percent, "percent used"),
                Kit.T("Each alert can be switched off by itself. Whatever is switched off here is still recorded " +
                      "in the history and, where it applies, on the Flagged page.", 12, fg: Kit.Faint, wrap: true))),
            Kit.Titled("Unusual hours", Kit.Stack(0,
                Line("A device connected from", _quietFrom, ":00 until", _quietTo, ":00 is put on the Flagged page."),
                Kit.T("Hours of the day, 0 to 23. Make both the same to switch this off.", 12, fg: Kit.Faint, wrap: true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Windows' records of earlier devices", Kit.Stack(8, _import, _importNote)),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart,
                Kit.T("Portside logs and alerts only while it is running in the notification area. A device plugged in " +
                      "and taken out again while it is closed is not in the history; a device still attached when it " +
                      "starts is picked up with the arrival time Windows recorded.", 12, fg: Kit.Faint, wrap: true))),
            Kit.Titled("About this installation", _about));
    }

    void PickTheme(int choice)
    {
        if (!_loaded) return;
        // Settings are reloaded so only Theme changes and any other stored field is kept as saved.
        var s = App.Data!.LoadSettings();
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data!.LoadSettings();
        _new.IsChecked = s.AlertNew;
        _security.IsChecked = s.AlertSecurity;
        _locked.IsChecked = s.AlertLockedStorage;
        _disconnect.IsChecked = s.AlertDisconnect;
        _full.IsChecked = s.AlertNearlyFull;
        _percent.Text = s.NearlyFullPercent.ToString();
        _quietFrom.Text = s.QuietFrom.ToString();
        _quietTo.Text = s.QuietTo.ToString();
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        // Read from the registry rather than from settings, so a change made outside the app shows
        // here.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _importNote.Text = "Portside read them once, the first time it ran. Reading again adds anything new Windows has noted since.";
        // Set last, after every control holds its stored value, so later clicks act normally.
        _loaded = true;
        _rev = -1;
    }

    void Save()
    {
        if (!_loaded) return;
        // The checks short-circuit: the first invalid field shows its message, takes focus and
        // stops the save. "45" fails the 50 to 99 range and nothing is written.
        if (!Int(_percent, 50, 99, "the nearly-full percentage", out var percent)
            || !Int(_quietFrom, 0, 23, "the first unusual hour", out var from)
            || !Int(_quietTo, 0, 23, "the last unusual hour", out var to))
            return;
        // Loaded fresh so Theme and any other field not on this form keep their stored values.
        var s = App.Data!.LoadSettings();
        s.AlertNew = _new.IsChecked == true;
        s.AlertSecurity = _security.IsChecked == true;
        s.AlertLockedStorage = _locked.IsChecked == true;
        s.AlertDisconnect = _disconnect.IsChecked == true;
        s.AlertNearlyFull = _full.IsChecked == true;
        s.NearlyFullPercent = percent;
        s.QuietFrom = from;
        s.QuietTo = to;
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
    }

    bool Int(TextBox box, int min, int max, string what, out int value)
    {
        // Text is trimmed, so " 80 " passes. On failure value still holds whatever TryParse left,
        // but false tells the caller to ignore it.
        if (int.TryParse(box.Text.Trim(), out value) && value >= min && value <= max) return true;
        _saved.Foreground = Kit.Bad;
        _saved.Text = $"\"{box.Text}\" is not valid for {what}. Enter a whole number from {min} to {max}.";
        box.Focus();
        return false;
    }

    // A setting's label with its value as an editable box and the words it belongs with.
    static FrameworkElement Line(params object[] parts)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var p in parts)
        {
            // Any part that is not a FrameworkElement must be a string and becomes a 13-point text
            // block.
            var element = p as FrameworkElement ?? Kit.T((string)p, 13);
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(element);
        }
        return panel;
    }

    /// <summary>
    /// Redraws only on a new revision, because each redraw runs several database queries.
    /// </summary>
    public override void Update(LiveData d)
    {
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        var now = Fmt.Now;
        var devices = App.Data!.Devices(now);
        var sessions = App.Data.Count("sessions");
        var import = App.Data.GetState<ImportStats>("import");
        // From 0 is the whole history; Sessions lists the newest first, so the last is the
        // earliest.
        var since = App.Data.Sessions(0, now, 0).LastOrDefault();
        // The first column is drawn dim and the value column in the normal colour.
        _about.SetRows([
            ["Version", Licensing.Version],
            ["Licence", Licensing.ShortLabel(Licensing.Status)],
            ["Watching", d.Status],
            ["Connections on record", since == null ? "None yet" : $"{sessions:N0} since {Fmt.Date(since.ConnectTs)}"],
            ["Devices on record", $"{devices.Count:N0}, of which {devices.Count(x => x.FirstSeen == 0):N0} known only from Windows' records"],
            ["Records from Windows", $"{App.Data.Count("imports"):N0} dated records" + (import == null ? "" : ", last read " + Fmt.When(import.Ts))],
            ["Sources read", import == null ? "Not read yet"
                : $"USB and USBSTOR device registry through SetupAPI ({import.Devices:N0} devices); " +
                  $"setupapi.dev.log ({import.SetupLogNote}); Kernel-PnP event log ({import.EventLogNote})"],
            ["USB ID list", $"{UsbIds.Vendors:N0} vendors, bundled with the app (usb.ids, version 2025.07.26)"],
            ["Kept for", "Ever. Nothing is deleted."],
            ["Stays on this PC", "Everything. The only network use is the licence check and the update check with the Mintmark store."],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())]
        ], (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    // ---- Start-up ---------------------------------------------------------
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Only the presence of the Run value counts; its command line is not checked.
    /// </summary>
    public static bool AutostartOn()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Portside") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            // CreateSubKey opens the key, or creates it if absent. The path is quoted so a path
            // with spaces survives, and --tray is appended.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (on) key.SetValue("Portside", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Portside", false);
        }
        catch (Exception e) { Log.Write("Start-up setting: " + e.Message); }
    }

    // Portside starts with Windows on a new installation. It records that it did so, and never
    // turns start-up on again for that installation; a person who does not want it turns it off in Settings.
    public static void AutostartFirstRun()
    {
        // When Paths.Scratch is set, start-up is never touched.
        if (Paths.Scratch) return;
        if (App.Data!.GetState<Watcher.Stamp>("autostart") != null) return;
        // The stamp is stored before SetAutostart runs, so start-up is turned on at most once per
        // data store, even if setting it fails.
        App.Data.SetState("autostart", new Watcher.Stamp { Ts = Fmt.Now });
        SetAutostart(true);
    }
}
