/*
 * Shows the devices attached right now as four summary tiles and one table per device kind,
 * rebuilt from each LiveData snapshot passed to Update. Update does nothing unless the snapshot's
 * Rev or its whole minute has changed, so the "Connected for" cells refresh about once a minute
 * even when no data changes. Clicking a row stores that row's instance id in _open, and ShowDetail
 * fills the detail border from the last snapshot. Each rebuild calls ShowDetail again, which hides
 * the card once that device is no longer attached.
 */
namespace Portside.Ui;

using Portside.Core;
using System.Linq;
using System.Windows.Controls;

/// <summary>Everything plugged in right now, grouped.</summary>
public sealed class ConnectedPage : PageBase
{
    private readonly Stat _count, _storage, _review, _pc;
    private readonly StackPanel _groups;
    private readonly Border _detail;
    private string _open;
    /// <summary>
    /// -1 forces the next Update to rebuild, as long as no snapshot carries Rev -1; Shown resets it
    /// for the same reason.
    /// </summary>
    private int _rev;
    /// <summary>
    /// Holds Now divided by 60000, so Now values of 125000 and 179999 both give 2 and count as the
    /// same minute.
    /// </summary>
    private long _minute;
    /// <summary>
    /// Kept so that ShowDetail, which row clicks also call outside Update, can look up the opened
    /// device.
    /// </summary>
    private LiveData? _last;

    public override string Title => "Connected now";

    public ConnectedPage()
    {
        _count = new Stat("Devices attached");
        _storage = new Stat("Storage devices");
        _review = new Stat("Need review");
        _pc = new Stat("This PC");
        _groups = new StackPanel();
        _detail = new Border { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        _open = "";
        _rev = -1;

        Content = Kit.Stack(0, Kit.Tiles(_count, _storage, _review, _pc), _detail, _groups);
    }

    public override void Shown() { _rev = -1; }

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev && d.Now / 60000L == _minute) { return; }
        _rev = d.Rev;
        _minute = d.Now / 60000L;
        _last = d;

        IReadOnlyList<Attached> attached = d.Connected;
        // A device counts once if any of the parts Kind.Split takes from its Functions is Storage.
        int storage = attached.Count(a => Kind.Split(a.Device.Functions).Contains(Kind.Storage));
        // Any status other than Known counts as needing review.
        int review = attached.Count(a => a.Device.Status != Review.Known);

        _count.Set(d.Ready ? attached.Count.ToString() : "…", d.Ready ? null : d.Status);
        // The subtitle lists the volume letters of every attached session, joined by two spaces,
        // and is null when no storage device is attached.
        _storage.Set(storage.ToString(), storage == 0 ? null : string.Join("  ", attached.SelectMany(a => a.Session.Volumes).Select(v => v.Letter)));
        _review.Set(review.ToString(), review == 0 ? "Every attached device is marked known" : "Not marked known yet", review == 0 ? Kit.Good : Kit.Watch);
        _pc.Set(d.Locked ? "Locked" : "In use", d.Locked ? "Anything plugged in now is flagged" : null);

        // Tables are rebuilt from scratch on every accepted Update, so no table state carries over
        // between snapshots.
        _groups.Children.Clear();
        foreach (string kind in Kind.All)
        {
            // Groups appear in Kind.All order, oldest connection first; a device whose Kind is not
            // in Kind.All is counted in the tiles but appears in no table.
            var group = attached.Where(a => a.Device.Kind == kind).OrderBy(a => a.Session.ConnectTs).ToList();
            if (group.Count == 0) { continue; }
            var table = new Table(("Device", 2.2, false), ("Vendor", 1.5, false), ("Plugged into", 2.0, false), ("Speed", 1.2, false),
                                  ("Connected for", 1.0, false), ("Status", 0.9, false));
            // Speed keeps only the text before the first " (", so "A (B)" shows as "A". Column 5
            // takes its status colour, column 0 the main colour, and the rest are dimmed. Clicks
            // index into this iteration's own group list.
            table.SetRows(group.Select(a => new[]
            {
                a.Device.Display + (a.Session.Volumes.Count > 0 ? "  (" + string.Join(" ", a.Session.Volumes.Select(v => v.Letter)) + ")" : ""),
                a.Device.Vendor,
                DeviceCard.Where(a.Session),
                a.Session.Speed.Split(" (")[0],
                (a.Session.ConnectSrc == "estimate" ? "over " : "") + Fmt.Span(d.Now - a.Session.ConnectTs),
                Review.Name(a.Device.Status)
            }).ToList(), (r, c) => c == 5 ? Kit.StatusColor(group[r].Device.Status) : c == 0 ? Kit.Fg : Kit.Dim,
            "Nothing to show yet.", r => Open(group[r].InstanceId));

            var titled = Kit.Titled(Kit.Caption(Kind.Plural(kind) + "  ·  " + group.Count), table);
            titled.Margin = new Thickness(0, 14, 0, 0);
            _groups.Children.Add(titled);
        }
        if (attached.Count == 0)
        {
            var card = Kit.Card(Kit.T(d.Ready
                ? "No USB device is attached to this PC right now. Devices built into the PC that connect over USB inside it, such as a webcam or a Bluetooth adapter, would be listed here too."
                : d.Status, 13, Kit.Dim, false, true), 16);
            card.Margin = new Thickness(0, 14, 0, 0);
            _groups.Children.Add(card);
        }

        // Refreshes an open card against the new snapshot without scrolling to it, and collapses
        // it if the device has gone.
        ShowDetail(false);
    }

    private void Open(string instanceId)
    {
        _open = instanceId;
        ShowDetail(true);
    }

    private void ShowDetail(bool reveal)
    {
        Attached? a = _last?.Connected.FirstOrDefault(c => c.InstanceId == _open);
        // The card also needs the stored Device record; if either the attachment or the record is
        // missing, the open id is dropped.
        Device? dev = a is null ? null : App.Data.Devices(Fmt.Now).FirstOrDefault(x => x.Id == a.Device.Id);
        if (a is null || dev is null)
        {
            _open = "";
            _detail.Visibility = Visibility.Collapsed;
            return;
        }
        // The close callback clears _open as well, so later rebuilds keep the card hidden.
        _detail.Child = DeviceCard.Build(dev, a, () =>
        {
            _open = "";
            _detail.Visibility = Visibility.Collapsed;
        });
        _detail.Visibility = Visibility.Visible;
        // Only a row click scrolls the card into view; refreshes from Update leave the scroll
        // position alone.
        if (reveal) { Kit.Reveal(_detail); }
    }
}
