/*
 * Shows the flags raised against connections, either those still to look at or those dismissed,
 * with a detail card for one selected flag. The filter pills switch _cleared and close the card.
 * Update reloads only on a new revision. Reload rebuilds the device map and the flag rows
 * together, because the table's colour callback, row clicks and ShowDetail all look up entries in
 * both. The dismiss and restore buttons change the stored flag and call App.Touch instead of
 * reloading the page themselves.
 */
using System.Windows;
using System.Windows.Controls;
using Portside.Core;

namespace Portside.Ui;

/// <summary>Connections and devices Portside thinks are worth looking at. A flag is an observation, not a
/// verdict: a keyboard that types on its own is a known attack, and a stick with several functions is a
/// stick with several functions.</summary>
public sealed class FlaggedPage : PageBase
{
    public override string Title => "Flagged";

    private readonly Table _table;
    private readonly TextBlock _count;
    private readonly Border _detail;
    private readonly Button _dismissAll;
    private List<FlagRow> _rows = [];
    /// <summary>
    /// Devices by id, rebuilt on each Reload; flags for a device that is not in the map are
    /// dropped, so every lookup into this map finds its entry.
    /// </summary>
    private Dictionary<long, Device> _devices = [];
    /// <summary>
    /// True when the Dismissed pill is chosen.
    /// </summary>
    private bool _cleared;
    /// <summary>
    /// Id of the flag, not the device, whose card is open; 0 means none.
    /// </summary>
    private long _open;
    private int _rev = -1;

    public FlaggedPage()
    {
        _table = new Table(("When", 1.2, false), ("Why it is flagged", 1.6, false), ("Device", 1.6, false), ("Status", 0.8, false));
        _count = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _detail = new Border { Visibility = Visibility.Collapsed };

        // Pill value 1 means Dismissed. The open card is closed because its flag may not be in the
        // other list.
        var filter = Kit.Pills([("To look at", 0), ("Dismissed", 1)], 0, v => { _cleared = v == 1; _open = 0; Reload(); });
        // Dismiss all asks for no confirmation; Reload shows the button only on the to-look-at
        // list and only when it has rows.
        _dismissAll = Kit.Ghost("Dismiss all", () => { App.Data.ClearAllFlags(); App.Touch(); });

        var bar = new DockPanel();
        // The button is docked right and added first, so the filter, added last, fills the space
        // left over.
        DockPanel.SetDock(_dismissAll, Dock.Right);
        bar.Children.Add(_dismissAll);
        bar.Children.Add(filter);

        var explain = Kit.Stack(6,
            Kit.T("•  Any device connected while the PC was locked.", 12.5, Kit.Dim, wrap: true),
            Kit.T("•  A keyboard or network adapter this PC has not seen before. Either can be used to take over a PC: a keyboard types, and a network adapter can carry the PC's traffic.", 12.5, Kit.Dim, wrap: true),
            Kit.T("•  A storage device that also presents itself as a keyboard. A stick that types by itself is a known attack.", 12.5, Kit.Dim, wrap: true),
            Kit.T("•  A device connected at an unusual hour. The hours are set on the Settings page.", 12.5, Kit.Dim, wrap: true),
            Kit.T("A flag is a prompt to look, not proof that anything is wrong. Portside only flags connections it saw happen; " +
                "devices attached before it started are not judged for the lock or the hour.", 12, Kit.Faint, wrap: true));

        Content = Kit.Stack(14, bar, _detail,
            Kit.Card(Kit.Stack(12, _table, _count), 16),
            Kit.Titled("What gets flagged", explain));
    }

    public override void Shown() => _rev = -1;

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev) return;
        _rev = d.Rev;
        Reload();
    }

    private void Reload()
    {
        _devices = App.Data.Devices(Fmt.Now).ToDictionary(d => d.Id);
        _rows = [.. App.Data.Flags(_cleared).Where(f => _devices.ContainsKey(f.DeviceId))];
        // Column 1 uses the Bad colour for a storage device that is also a keyboard and Watch for
        // every other kind; column 3 takes the device's status colour.
        _table.SetRows([.. _rows.Select(f => new[]
        {
            Fmt.When(f.Ts), FlagKind.Name(f.Kind), _devices[f.DeviceId].Display, Review.Name(_devices[f.DeviceId].Status),
        })],
            (r, c) => c == 3 ? Kit.StatusColor(_devices[_rows[r].DeviceId].Status)
                : c == 1 ? (_rows[r].Kind == FlagKind.StorageKeyboard ? Kit.Bad : Kit.Watch)
                : c == 0 ? Kit.Fg : Kit.Dim,
            _cleared ? "Nothing has been dismissed."
                : "Nothing is flagged. Portside flags connections made while the PC is locked, new keyboards and network adapters, and connections at unusual hours.",
            r => { _open = _rows[r].Id; ShowDetail(true); });

        _dismissAll.Visibility = !_cleared && _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // "1 flag" or "3 flags"; when there are none the count is hidden and the table shows its
        // empty message.
        _count.Text = _rows.Count == 0 ? "" : $"{_rows.Count:N0} flag{(_rows.Count == 1 ? "" : "s")}.";
        _count.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ShowDetail(false);
    }

    private void ShowDetail(bool reveal)
    {
        // If the open flag is no longer in the current list, for example after it was dismissed or
        // restored, the card is hidden.
        var f = _rows.FirstOrDefault(x => x.Id == _open);
        if (f == null) { _open = 0; _detail.Visibility = Visibility.Collapsed; return; }
        var d = _devices[f.DeviceId];
        // The session may not be found; then "Plugged into" and "Stayed connected" are left as
        // empty strings.
        var s = App.Data.SessionById(f.SessionId);
        var facts = new List<string[]>
        {
            new[] { "When", Fmt.WhenSec(f.Ts) },
            new[] { "Device", d.Display + "  (" + Kind.Describe(d.Kind, d.Functions, d.Detail) + ")" },
            new[] { "Vendor", d.Vendor },
            new[] { "Vendor ID : product ID", d.Ids },
            new[] { "Serial number", d.HasSerial ? d.Serial : "None" },
            new[] { "Status", Review.Name(d.Status) },
            new[] { "Plugged into", s == null ? "" : DeviceCard.Where(s) },
            new[] { "Stayed connected", s == null ? "" : s.DisconnectTs == null ? "Still connected" : Fmt.Span(s.Duration(Fmt.Now)) },
        };
        // A dismissed flag gets a button to put it back and an open flag gets Dismiss; each writes
        // the flag's new state and then calls App.Touch.
        var actions = Kit.Inline(
            f.Cleared ? Kit.Ghost("Put back on the list", () => { App.Data.ClearFlag(f.Id, false); App.Touch(); })
                      : Kit.Btn("Dismiss", () => { App.Data.ClearFlag(f.Id, true); App.Touch(); }),
            Kit.Ghost("Open this device", () => Kit.OpenDevice?.Invoke(d.Id)));
        _detail.Child = Kit.Detail(FlagKind.Name(f.Kind), () => { _open = 0; _detail.Visibility = Visibility.Collapsed; },
            Kit.T(f.Text, 13.5, wrap: true), Kit.Facts(facts), actions);
        _detail.Visibility = Visibility.Visible;
        if (reveal) Kit.Reveal(_detail);
    }
}
