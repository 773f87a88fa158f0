/*
 * Draws two charts from the stored sessions: a count of connections per day over a chosen range,
 * coloured by device kind, and a timeline of each device connected on one chosen day. The range
 * pills, the day buttons and clicks on a day bar each change a field and call Reload, which
 * queries devices and sessions again and feeds both charts. Update reloads only when the data
 * revision changes or a new minute starts, so open bars keep growing while the page is visible.
 * Shown forces a reload on the next Update.
 */
using System.Windows;
using System.Windows.Controls;
using Portside.Core;

namespace Portside.Ui;

/// <summary>Two questions the tables leave awkward: how busy the PC was on a given day, and what was
/// plugged in at a given time.</summary>
public sealed class ChartsPage : PageBase
{
    public override string Title => "Charts";

    private readonly DayBars _bars = new();
    private readonly DayTimeline _timeline = new();
    private readonly TextBlock _dayText = Kit.T("", 14, bold: true), _barsNote = Kit.T("", 12, Kit.Faint, wrap: true);
    private DateTime _day = DateTime.Today;
    private int _days = 30;
    /// <summary>
    /// Shown sets this back to -1 so that the next Update reloads.
    /// </summary>
    private int _rev = -1;
    /// <summary>
    /// Minutes since the epoch at the last reload, taken from d.Now / 60000; a Now of 120,000 or
    /// 179,999 both give 2, so with no new data the page reloads at most once a minute.
    /// </summary>
    private long _minute = 0;

    public ChartsPage()
    {
        var range = Kit.Pills([("7 days", 7), ("30 days", 30), ("90 days", 90), ("1 year", 365)], _days,
            v => { _days = v; Reload(); });

        _bars.Click = day => { _day = day; Reload(); };
        // A click on a timeline row passes the device id to Kit.OpenDevice, if one is set.
        _timeline.Click = id => Kit.OpenDevice?.Invoke(id);

        _dayText.MinWidth = 190; _dayText.TextAlignment = TextAlignment.Center;
        // Next day only moves forward while _day is before today, so the timeline never shows a
        // future day; Previous day has no lower limit.
        var nav = Kit.Inline(
            Kit.Ghost("◀  Previous day", () => { _day = _day.AddDays(-1); Reload(); }),
            _dayText,
            new Border { Width = 8 },
            Kit.Ghost("Next day  ▶", () => { if (_day < DateTime.Today) { _day = _day.AddDays(1); Reload(); } }),
            Kit.Ghost("Today", () => { _day = DateTime.Today; Reload(); }));

        var legend = new WrapPanel();
        foreach (var k in Kind.All)
        {
            var item = Kit.Inline(Kit.Dot(Kit.KindColor(k), 9), new Border { Width = 6 }, Kit.T(Kind.Name(k), 12, Kit.Dim));
            item.Margin = new Thickness(0, 0, 18, 4);
            legend.Children.Add(item);
        }

        Content = Kit.Stack(14,
            Kit.Titled("Connections per day", Kit.Stack(12, range, _bars, _barsNote)),
            Kit.Titled("What was plugged in when", Kit.Stack(14, nav, _timeline,
                Kit.T("Each bar is one stretch of a device being connected. Click a row to open the device, or a day in the chart above to see that day here.",
                    12, Kit.Faint, wrap: true))),
            Kit.Card(legend, 16));
    }

    /// <summary>Called each time the page comes on screen, so the next update reloads it.</summary>
    public override void Shown() => _rev = -1;

    public override void Update(LiveData d)
    {
        if (d.Rev == _rev && d.Now / 60000 == _minute) return;
        _rev = d.Rev; _minute = d.Now / 60000;
        Reload();
    }

    private void Reload()
    {
        var now = Fmt.Now;
        var end = DateTime.Today;
        // The range ends today and counts today as one of its days: with 7 days and today the
        // 10th, it starts at midnight on the 4th.
        var from = Fmt.Unix(end.AddDays(-(_days - 1)));
        var devices = App.Data.Devices(now).ToDictionary(d => d.Id);

        // Only sessions that began at or after the range start and belong to a listed device are
        // kept, so each bar counts connection starts.
        var sessions = App.Data.Sessions(from, now, 0).Where(s => s.ConnectTs >= from && devices.ContainsKey(s.DeviceId)).ToList();
        _bars.Set(sessions.Select(s => (s.ConnectTs, devices[s.DeviceId].Kind)), from, now);
        // Sessions whose source is not "live" are the ones the note describes as already attached
        // when Portside started.
        var live = sessions.Count(s => s.ConnectSrc == "live");
        _barsNote.Text = $"{sessions.Count:N0} connection{(sessions.Count == 1 ? "" : "s")} in this period" +
            (sessions.Count > live ? $", of which {sessions.Count - live:N0} were already attached when Portside started and are counted on the day Windows says they arrived." : ".");

        // The day, clipped to now if it is today, so the bars do not run past the present.
        var start = Fmt.Unix(_day);
        // The next local midnight, so a day on which the clocks change keeps its 23 or 25 hours.
        var dayEnd = Fmt.Unix(_day.AddDays(1));
        _dayText.Text = _day == DateTime.Today ? "Today, " + _day.ToString("d MMM") : _day.ToString("ddd d MMM yyyy");

        // Each bar is clipped to the day: it starts at the later of its connect time and midnight,
        // and ends at the earlier of its disconnect (or now, if still open) and the next midnight.
        // A session from 22:00 yesterday to 01:30 today shows as 00:00 to 01:30, labelled
        // "connected since". Rows are ordered by their kind's position in Kind.All, then by their
        // first bar.
        var rows = App.Data.Sessions(start, dayEnd - 1, 0)
            .Where(s => devices.ContainsKey(s.DeviceId))
            .GroupBy(s => s.DeviceId)
            .Select(g => new DayTimeline.Row(g.Key, devices[g.Key].Display, devices[g.Key].Kind,
                [.. g.OrderBy(s => s.ConnectTs).Select(s => new DayTimeline.Bar(
                    Math.Max(s.ConnectTs, start), Math.Min(s.DisconnectTs ?? now, dayEnd),
                    s.DisconnectTs == null, s.ConnectTs < start ? ", connected since " + Fmt.Local(s.ConnectTs).ToString("d MMM HH:mm") : "")).ToList()]))
            .OrderBy(r => Array.IndexOf(Kind.All, r.Kind)).ThenBy(r => r.Bars[0].From).ToList();
        _timeline.Set(rows, _day, now);
    }
}
