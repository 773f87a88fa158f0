/*
 * Lets the user activate, check and deactivate a licence, and check for, download and install
 * updates, all through Licensing.Client. Render redraws the status card from Licensing.Status when
 * the page is built, on each Licensing.Changed event and on Shown. Once a licence is present it
 * swaps the key-entry panel for the owner buttons. Every button action runs through Busy, which
 * drops clicks while another action is running and turns unexpected exceptions into a red note.
 * Update checks store their result in Licensing.PendingUpdate, which ShowPendingUpdate and Install
 * then read.
 */
namespace Portside.Ui;

using Portside.Core;
using Mint.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>Activation, and the licence state in full.</summary>
public sealed class LicencePage : PageBase
{
    private readonly TextBlock _state, _message, _detail, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    /// <summary>
    /// One flag guards every action, the update ones included, so only one licence or update action
    /// runs at a time.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    public LicencePage()
    {
        _state   = Kit.T("", 24, null, true);
        _message = Kit.T("", 13.5, null, false, true);
        _detail  = Kit.T("", 12.5, Kit.Dim, false, true);
        _note    = Kit.T("", 12.5, Kit.Dim, false, true);

        // Upper casing converts the key as it is typed, so lower-case input reaches ActivateAsync
        // upper-cased.
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
        _activate   = Btn("Activate");
        _buy        = Btn("Buy a licence");
        _check      = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage     = Btn("Manage licence online");

        _updateText  = Kit.T("", 13, null, false, true);
        _updateCheck = Btn("Check for updates");
        _install     = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, false, true),
            Kit.Inline(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Kit.Inline(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box does the same as clicking Activate; Busy drops it if an action is
        // already running.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await Activate(); } };
        _buy.Click += (_, _) => Kit.Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Kit.Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var prices = new Table(("", 1, false));
        prices.SetRows(new[]
        {
            new[] { "Portside keeps running after the 14-day trial: logging every connection, the device list, history, charts, flags, alerts, eject, the storage switches and export" },
            new[] { "One PC, one payment, no subscription" },
            new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
            new[] { "The history recorded during the trial, carried straight on" }
        }, (_, _) => Kit.Fg, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes",
                Kit.Stack(12, prices,
                    Kit.T("Portside is free to try for 14 days with every feature. After that it needs a licence: without one it stops logging and alerting and shows only a trial-ended screen. What it has already recorded stays on this PC and is there again once a key is entered.", 12, Kit.Faint, false, true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Kit.Inline(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;

        // Redraws whenever Licensing raises Changed, so licence changes made elsewhere show here
        // too.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Cleared before Render so an old result note does not come back when the page is
        // reopened.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        LicenceStatus s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Licensed is green; any other state that can still run, such as the trial, uses the
        // accent colour; a stopped state uses the watch colour.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;

        // Any state besides Trial, TrialExpired and Licensed falls into the last arm, which adds the
        // server's message to the stopped notice.
        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Portside stops until a licence key is entered.",
            LicenceState.TrialExpired => "The trial has ended, so Portside has stopped: it is not logging USB devices or sending alerts. Enter a licence key to start it again. Everything recorded so far is kept.",
            LicenceState.Licensed => s.Message,
            _ => s.Message + " Portside has stopped until this is sorted out; everything recorded so far is kept."
        };

        var lines = new List<string>();
        // Detail lines appear only once a licence is present; a null OfflineUntil means no offline
        // deadline.
        if (s.Licence is { } i)
        {
            lines.Add("Covers versions released until " + i.UpdatesUntil.ToString("d MMM yyyy") + ".");
            lines.Add(i.OfflineUntil is { } off
                ? "Works without reaching the licence server until " + off.LocalDateTime.ToString("d MMM yyyy") + "; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) { lines.Add("A licence file on this PC was not genuine and was ignored."); }
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Activation is judged by the presence of a Licence, not by State, so the owner buttons
        // show for any state that carries a licence.
        bool activated = s.Licence is not null;
        _keyPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        // Render never sets the note text; it only hides the note when the text is empty.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Busy(Func<Task> action)
    {
        // A second click while an action is awaiting returns at once instead of queuing behind it.
        if (_busy) { return; }
        _busy = true;
        try { await action(); }
        catch (Exception e)
        {
            // The full exception goes to the log, while only its Message is shown to the user.
            Log.Write("Licence action: " + e);
            Say("Something went wrong: " + e.Message, true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        string key = _key.Text.Trim();
        // A key of only spaces also trims to empty and is refused before any server call.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        Say("");
        ActivationResult r = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success, so a mistyped key stays in the box to be corrected.
        if (r.Success) { _key.Clear(); }
        // The returned status is applied on failure too, so a rejected key is reflected in the
        // status card.
        Licensing.Set(r.Status);
        Say(r.Success ? "Activated. Thank you." : r.Message, !r.Success);
    });

    private Task Check() => Busy(async () =>
    {
        CheckResult r = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(r.Status);
        // Any outcome other than these three leaves the note as it was.
        switch (r.Outcome)
        {
            case CheckOutcome.Ok:        Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Offline:   Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Rejected:  Say(r.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // Cancel returns before any server call; Busy stays held while the dialog is open.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
                "Portside", MessageBoxButton.OKCancel) != MessageBoxResult.OK) { return; }
        bool done = await Licensing.Client.DeactivateAsync();
        // Reloads the stored licence and republishes it whether or not the server was reached, so
        // the card shows whatever state is now on disk.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    private void ShowPendingUpdate()
    {
        UpdateInfo? u = Licensing.PendingUpdate;
        if (u is null) { return; }
        // Size is divided by 1048576, so 5242880 bytes shows as 5.0 MB. TrimEnd drops the trailing
        // newline when Notes is empty.
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // Clearing first means that if the check throws, no stale update is left available to
        // install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            UpdateCheck r = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = r.Update;
            // Three cases: an update is offered, a newer version exists but the licence no longer
            // covers it, or this version is already the latest.
            if (r.Update is not null) { ShowPendingUpdate(); }
            else if (!r.Entitled) { _updateText.Text = $"Version {r.LatestVersion} is out, but your licence's update period has ended. Renew at {r.RenewUrl} to get it. Version {Licensing.Version} keeps working."; }
            else { _updateText.Text = "You have the latest version (" + Licensing.Version + ")."; }
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Install does nothing without a pending update from an earlier check.
        if (Licensing.PendingUpdate is not { } u) { return; }
        try
        {
            // Progress reports a fraction, so 0.42 shows as 42%. Progress<T> posts to the context
            // it was created on, here the UI thread.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
            string path = await Licensing.Client.DownloadUpdateAsync(u, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(path, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // Reached only if LaunchInstaller returned normally; a Win32Exception from it skips
            // the quit and keeps the app running.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
