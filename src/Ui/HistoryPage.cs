/*
 * Lists recorded USB sessions together with dated Windows import records for the chosen device,
 * type and period, newest first. Each filter control updates a field and calls Reload. Reload
 * rebuilds the device list, queries App.Data, fills the table and writes the count line. Update
 * reloads only when the data revision differs from the last one loaded, and Shown and ShowDevice
 * reset that revision to force the next reload. Clicking a session row opens the detail panel
 * through OpenSession and ShowDetail, while clicking an import row passes its device id to
 * Kit.OpenDevice.
 */
using Portside.Core;

namespace Portside.Ui;

/// <summary>
/// The connections recorded on this computer's USB ports, newest first. Optionally the dated records that
/// Windows keeps from before Portside started are listed beside them. Those records have no disconnect time
/// or duration.
/// </summary>
public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Caps the rows given to the table, but the count line still reports every match.
    /// </summary>
    const int MaxRows = 400;

    readonly ComboBox _device;
    readonly WrapPanel _kinds;
    readonly StackPanel _periods;
    readonly CheckBox _imports;
    readonly Table _table;
    readonly TextBlock _count, _note;
    readonly Border _detail;

    /// <summary>
    /// Each entry has exactly one non-null side, a session or an import row. The colour and click
    /// callbacks index it by table row, so it must keep the same order as the rows passed to
    /// SetRows.
    /// </summary>
    List<(Session? s, ImportRow? i)> _rows = [];
    Dictionary<long, Device> _devices = [];
    /// <summary>
    /// A _deviceId of 0 means all devices, matching the Tag 0L of the first combo item. A
    /// _openSession of 0 means no detail panel is shown.
    /// </summary>
    long _deviceId, _openSession;
    /// <summary>
    /// An empty string means all types.
    /// </summary>
    string _kind = "";
    /// <summary>
    /// _rev holds the last data revision loaded, and it is set to -1 to make the next Update
    /// reload.
    /// </summary>
    int _days = 30, _rev = -1;
    /// <summary>
    /// Set while Reload clears and refills the combo box, so the resulting SelectionChanged events
    /// neither call Reload again nor overwrite _deviceId.
    /// </summary>
    bool _filling;

    public override string Title => "History";

    public HistoryPage()
    {
        _device = new() { MinWidth = 260, MaxWidth = 380, Margin = new(0, 0, 10, 0) };
        _imports = Kit.Check("Include what Windows remembers from before Portside");
        _table = new(("Connected", 1.5, false), ("Disconnected", 1.1, false), ("Duration", .7, false),
                     ("Device", 1.8, false), ("Type", .9, false), ("Notes", 3, false));
        _count = Kit.T("", 12.5, Kit.Dim, false, true);
        _note = Kit.T("", 12.5, Kit.Dim, false, false);
        _detail = new() { Visibility = Visibility.Collapsed };

        List<(string, int)> kinds = [("All types", 0)];
        // Pill values are 1-based indexes into Kind.All, with 0 kept for all types. For example,
        // value 2 selects Kind.All[1] in the callback below.
        kinds.AddRange(Kind.All.Select((k, i) => (Kind.Name(k), i + 1)));
        _kinds = Kit.Wrap(Kit.Pills(kinds.ToArray(), 0, v => { _kind = v == 0 ? "" : Kind.All[v - 1]; Reload(); }));
        _periods = Kit.Pills(Kit.Periods, _days, v => { _days = v; Reload(); });
        _imports.IsChecked = true;
        _imports.Click += (_, _) => Reload();
        // The selected item's long Tag is the device id, and anything else falls back to 0 for all
        // devices.
        _device.SelectionChanged += (_, _) => { if (!_filling) { _deviceId = _device.SelectedItem is ComboBoxItem i && i.Tag is long n ? n : 0; Reload(); } };

        Button export = new() { Content = "Export CSV" };
        // The export ignores the current filters and writes the whole history.
        export.Click += (_, _) => Kit.RunExport(_note, "portside-history", "rows (the whole history, not only what is filtered here)",
            f => Export.History(App.Data, f));

        Content = Kit.Stack(14,
            Kit.Bar(Kit.Inline(_device, _periods), export, _note),
            _kinds,
            _imports,
            _detail,
            Kit.Card(Kit.Stack(12, _table, _count)));
    }

    /// <summary>
    /// This selects the last period pill, All, which is the all-time choice. Setting it
    /// may call Reload through the pill callback. Resetting _rev makes the next Update reload even
    /// if the data has not changed.
    /// </summary>
    public void ShowDevice(long deviceId)
    {
        _deviceId = deviceId;
        // _days is set directly so the period is all time even if the pill callback does not run.
        _days = 0;
        ((RadioButton)_periods.Children[^1]).IsChecked = true;
        _rev = -1;
    }

    public override void Shown() => _rev = -1;

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        Reload();
    }

    void Reload()
    {
        long now = Fmt.Now;
        List<Device> devices = App.Data.Devices(now);
        _devices = devices.ToDictionary(d => d.Id);

        _filling = true;
        _device.Items.Clear();
        _device.Items.Add(new ComboBoxItem { Content = "All devices", Tag = 0L });
        foreach (Device d in devices.OrderBy(d => d.Display, StringComparer.CurrentCultureIgnoreCase))
            _device.Items.Add(new ComboBoxItem { Content = d.Display + (d.HasSerial ? "" : "  (no serial)"), Tag = d.Id });
        // The chosen device is selected again by id. If it no longer exists, the list falls back
        // to "All devices", and the rows follow the list.
        _device.SelectedItem = _device.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (long)i.Tag! == _deviceId)
                               ?? _device.Items[0];
        // The id is read back from the selection, so a device that has vanished resets the filter
        // to 0.
        _deviceId = (long)((ComboBoxItem)_device.SelectedItem).Tag!;
        _filling = false;

        // Timestamps are in milliseconds. For example, _days 7 gives now − 604,800,000, a value of
        // 1 starts at local midnight today, and 0 starts at the epoch.
        long from = _days == 0 ? 0 : _days == 1 ? Fmt.Unix(DateTime.Today) : now - _days * 86_400_000L;
        // Drops rows whose device is missing from the current device list, as well as rows of
        // another type when a type is chosen.
        bool Matches(long id) => _devices.TryGetValue(id, out Device? d) && (_kind == "" || d.Kind == _kind);
        List<(long ts, Session? s, ImportRow? i)> joined = App.Data.Sessions(from, now, _deviceId)
            .Where(s => Matches(s.DeviceId)).Select(s => (s.ConnectTs, s, (ImportRow?)null)).ToList();
        // Counted before the imports are added, so the summary can report sessions and Windows
        // records separately.
        int connections = joined.Count;
        if (_imports.IsChecked == true)
            joined.AddRange(App.Data.Imports(_deviceId).Where(i => i.Ts >= from && Matches(i.DeviceId))
                .Select(i => (i.Ts, (Session?)null, (ImportRow?)i)));
        // The merged list is sorted before the cap, so the 400 rows kept are the newest of both
        // kinds together.
        joined = joined.OrderByDescending(r => r.ts).ToList();
        _rows = joined.Take(MaxRows).Select(r => (r.s, r.i)).ToList();

        _table.SetRows(_rows.Select(r =>
        {
            // The indexer cannot miss, because Matches already required the device to be in
            // _devices.
            Device d = _devices[r.s?.DeviceId ?? r.i!.DeviceId];
            if (r.i is { } row)
                return new[] { Fmt.When(row.Ts), "–", "–", d.Display, Kind.Name(d.Kind), ImportRow.Say(row.What) + "  \u00b7  " + row.Source };
            Session s = r.s!;
            List<string> facts = [];
            // A volume with a known capacity shows how its free space changed from connect to the
            // last reading, and any other volume shows only its letter.
            if (s.Volumes.Count > 0) facts.Add(string.Join("  ", s.Volumes.Select(v => v.Capacity > 0 ? v.Letter + " " + Fmt.Delta(v.FreeConnect, v.FreeLast) : v.Letter)));
            if (s.Locked) facts.Add("PC locked");
            if (s.ConnectSrc != "live") facts.Add("attached before Portside started");
            if (s.DisconnectSrc is "estimate" or "windows") facts.Add("removed while Portside was not running");
            if (s.DisconnectSrc == "eject") facts.Add("ejected from Portside");
            // When no other note applies, the Notes column shows where the device was plugged in.
            if (facts.Count == 0) facts.Add(DeviceCard.Where(s));
            // An estimated connect reads "by" and an estimated disconnect reads "about". The
            // disconnect time leaves out the date when it falls on the same local day as the
            // connect.
            return new[] { (s.ConnectSrc == "estimate" ? "by " : "") + Fmt.WhenSec(s.ConnectTs),
                           s.DisconnectTs is { } off ? (s.DisconnectSrc == "estimate" ? "about " : "")
                                                       + Fmt.Local(off).ToString(Fmt.Local(off).Date == Fmt.Local(s.ConnectTs).Date ? "HH:mm:ss" : "d MMM, HH:mm:ss")
                                                     : "Still connected",
                           Fmt.Span(s.Duration(now)), d.Display, Kind.Name(d.Kind), string.Join("  \u00b7  ", facts) };
        }).ToList(), (row, col) => _rows[row].i is null
            ? col is 0 or 3 ? Kit.Fg : col == 1 && _rows[row].s!.DisconnectTs is null ? Kit.Good : Kit.Dim
            : Kit.Faint,
            "No connection has been recorded for this choice yet. Portside records a connection each time a USB device is plugged in while it is running.",
            r => { if (_rows[r].s is { } s) OpenSession(s.Id); else Kit.OpenDevice?.Invoke(_rows[r].i!.DeviceId); });

        _count.Text = $"{connections:N0} connection{(connections == 1 ? "" : "s")}" +
                      (joined.Count > connections ? $" and {joined.Count - connections:N0} dated record{(joined.Count - connections == 1 ? "" : "s")} from Windows" : "") +
                      (joined.Count > MaxRows ? $". Showing the newest {MaxRows}; narrow the choice or export to see the rest." : ".") +
                      " Records from Windows say when a device was first installed or last seen by Windows; Windows keeps no list of every past connection, and Portside does not invent one.";
        // Refreshes the open detail panel against the new data, or hides it if its session or
        // device is gone, without revealing it.
        ShowDetail(false);
    }

    void OpenSession(long id)
    {
        _openSession = id;
        ShowDetail(true);
    }

    void ShowDetail(bool reveal)
    {
        // The session is fetched again by id on each call, so the panel reflects current data.
        Session? s = _openSession == 0 ? null : App.Data.SessionById(_openSession);
        if (s is null || !_devices.TryGetValue(s.DeviceId, out Device? d)) { _openSession = 0; _detail.Visibility = Visibility.Collapsed; return; }

        List<string[]> facts =
        [
            ["Connected", DeviceCard.Since(s)],
            ["Disconnected", DeviceCard.Until(s)],
            ["Duration", Fmt.Span(s.Duration(Fmt.Now))],
            ["Type", Kind.Describe(d.Kind, d.Functions, d.Detail)],
            ["Vendor", d.Vendor],
            ["Vendor ID : product ID", d.Ids],
            ["Serial number", d.HasSerial ? d.Serial : "None; identical devices of this model cannot be told apart"],
            ["Plugged into", DeviceCard.Where(s)],
            ["Speed", s.Speed],
            ["PC state", s.Locked ? "Locked when it was connected" : ""],
        ];
        facts.AddRange(DeviceCard.VolumeFacts(s));

        // The close callback clears _openSession, so later reloads keep the panel hidden.
        _detail.Child = Kit.Detail(d.Display, () => { _openSession = 0; _detail.Visibility = Visibility.Collapsed; },
            Kit.Facts(facts),
            Kit.Inline(Kit.Ghost("Open this device", () => Kit.OpenDevice?.Invoke(d.Id))));
        _detail.Visibility = Visibility.Visible;
        // The panel is revealed only when a row is clicked, not on reloads.
        if (reveal) Kit.Reveal(_detail);
    }
}
