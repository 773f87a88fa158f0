/*
 * Lists every known device in a table, filtered by review status and by a search box, with an
 * optional detail card for one device above it. A filter change, typing in the search box, or a
 * new data revision leads to Reload. Reload reads the devices again, rebuilds the rows and the
 * summary text, then calls ShowDetail to refresh or hide the card for the id in _open. ShowDevice
 * opens the page on one device: it clears both filters, stores the id and forces a reload on the
 * next Update. The latest LiveData is kept for the card even when no reload happens.
 */
using System.Windows;
using System.Windows.Controls;
using Portside.Core;

namespace Portside.Ui;

/// <summary>Everything that has been plugged in, with its review status.</summary>
public sealed class DevicesPage : PageBase
{
    public override string Title => "Devices";

    private readonly StackPanel _statuses;
    private readonly TextBox _search;
    private readonly Table _table;
    private readonly TextBlock _count, _note;
    private readonly Border _detail;
    private readonly Button _allKnown;
    private List<Device> _shown = [];
    /// <summary>
    /// Id of the device whose card is open; 0 means no card.
    /// </summary>
    private long _open;
    private int _status = -1;
    private int _rev = -1;
    /// <summary>
    /// Stored on every Update, even when the revision has not changed, so the card can show the
    /// device's current attachment.
    /// </summary>
    private LiveData? _last;

    public DevicesPage()
    {
        _search = new TextBox { Width = 220, TextAlignment = TextAlignment.Left, Margin = new Thickness(0, 0, 10, 0) };
        _table = new Table(("Device", 2.2, false), ("Type", 1.1, false), ("Status", 0.9, false),
            ("First seen", 1.3, false), ("Last seen", 1.1, false), ("Connections", 0.8, true), ("Total time", 0.8, true));
        _count = Kit.T("", 12.5, Kit.Dim, wrap: true); _note = Kit.T("", 12.5, Kit.Dim);
        _detail = new Border { Visibility = Visibility.Collapsed };

        _statuses = Kit.Pills([("All", -1), ("Needs review", Review.Needs), ("Known", Review.Known), ("Unknown", Review.Unknown)],
            -1, v => { _status = v; Reload(); });
        _search.TextChanged += (_, _) => Reload();
        _search.ToolTip = "Search by name, vendor, ID or serial number";

        _allKnown = Kit.Ghost("Mark all that need review as known", () =>
        {
            // Only OK goes ahead; Cancel or closing the box leaves every status as it was.
            if (MessageBox.Show(Window.GetWindow(this)!, "Mark every device that still needs review as known?\n\n" +
                "Do this once you have looked through the list and recognise them all.", "Portside",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            App.Data.MarkAllKnown();
            App.Touch();
        });

        var export = new Button { Content = "Export CSV" };
        export.Click += (_, _) => Kit.RunExport(_note, "portside-devices", "devices", f => Export.Devices(App.Data, f));

        Content = Kit.Stack(14,
            Kit.Bar(Kit.Inline(_search, _statuses, _allKnown), export, _note),
            _detail,
            Kit.Card(Kit.Stack(12, _table, _count), 16));
    }

    /// <summary>
    /// Clearing the status pill and the search means no filter can hide the device. The card is
    /// revealed through the dispatcher, so this runs after the work already queued.
    /// </summary>
    public void ShowDevice(long id) { _open = id; _status = -1; ((RadioButton)_statuses.Children[0]).IsChecked = true; _search.Text = ""; _rev = -1;
        Dispatcher.BeginInvoke(() => Kit.Reveal(_detail)); }

    public override void Shown() => _rev = -1;

    public override void Update(LiveData d)
    {
        _last = d;
        // Filter and search changes reload directly; Update reloads only on a new revision.
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        Reload();
    }

    private void Reload()
    {
        var all = App.Data.Devices(Fmt.Now);
        var q = _search.Text.Trim();
        // _status -1 means All. The search is case-insensitive against one string that joins
        // display name, name, vendor, ids and serial, so a query can also match across the space
        // between two of them.
        _shown = [.. all.Where(d => (_status < 0 || d.Status == _status) &&
            (q == "" || $"{d.Display} {d.Name} {d.Vendor} {d.Ids} {d.Serial}".Contains(q, StringComparison.CurrentCultureIgnoreCase)))];
        // When Portside never saw a device (FirstSeen 0), First seen falls back to the Windows
        // install date, or a dash if there is none, and both date columns are shown fainter. The
        // Status column takes the status colour. A row click opens that device's card and scrolls
        // to it.
        _table.SetRows([.. _shown.Select(d =>
        {
            var live = d.Connected ? "  ● attached" : "";
            return new[]
            {
                d.Display + live, Kind.Name(d.Kind), Review.Name(d.Status),
                d.FirstSeen > 0 ? Fmt.Date(d.FirstSeen) : d.FirstInstalled is { } inst ? "installed " + Fmt.Date(inst) : "–",
                d.LastSeen > 0 ? Fmt.Date(d.LastSeen) : "not by Portside",
                d.Connections.ToString("N0"), d.Connections > 0 ? Fmt.Span(d.TotalMs) : "–",
            };
        })],
            (r, c) => c == 0 ? Kit.Fg : c == 2 ? Kit.StatusColor(_shown[r].Status)
                : c is 3 or 4 ? (_shown[r].FirstSeen == 0 ? Kit.Faint : Kit.Dim) : Kit.Dim,
            "No device matches this choice.",
            r => { _open = _shown[r].Id; ShowDetail(true); });

        var needing = all.Count(d => d.Status == Review.Needs);
        _allKnown.Visibility = needing > 0 ? Visibility.Visible : Visibility.Collapsed;
        var never = all.Count(d => d.FirstSeen == 0);
        var noSerial = all.Count(d => !d.HasSerial);
        _count.Text = $"{all.Count:N0} devices in all, {needing:N0} needing review." +
            (never > 0 ? $" {never:N0} have not been connected while Portside was running: they come from Windows' records, " +
                "which give the date each was first installed, not each time it was plugged in." : "") +
            (noSerial > 0 ? $" {noSerial:N0} have no serial number, so two identical devices of that model cannot be told apart and share one entry." : "");
        // The open card is refreshed with the new data but not scrolled to.
        ShowDetail(false);
    }

    private void ShowDetail(bool reveal)
    {
        // The device is looked up again by id; if _open is 0 or the device is gone, the card is
        // hidden and _open cleared.
        var d = _open == 0 ? null : App.Data.Devices(Fmt.Now).FirstOrDefault(x => x.Id == _open);
        if (d == null) { _open = 0; _detail.Visibility = Visibility.Collapsed; return; }
        // The second argument is the device's live attachment from the last snapshot, or null if
        // it is not attached or no snapshot has arrived yet.
        _detail.Child = DeviceCard.Build(d, _last?.Connected.FirstOrDefault(a => a.Device.Id == d.Id),
            () => { _open = 0; _detail.Visibility = Visibility.Collapsed; });
        _detail.Visibility = Visibility.Visible;
        if (reveal) Kit.Reveal(_detail);
    }
}
