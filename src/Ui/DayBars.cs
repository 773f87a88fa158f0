/*
 * Draws one bar per local day between two times, each stacked by connection kind, and names the
 * day under the pointer. Set buckets (time, kind) pairs into per-day counts counted from _first;
 * OnRender scales every bar to the busiest day, works out the hovered day into _over and draws the
 * tip. The click handler reads _over as the last render left it, so a click picks the day last
 * drawn as hovered.
 */
using System.Windows.Input;
using System.Windows.Media;
using Portside.Core;

namespace Portside.Ui;

/// <summary>Connections per day, a bar a day stacked by kind; a click picks the day.</summary>
public sealed class DayBars : Chart
{
    /// <summary>
    /// Room above the plot and the strip below it for the date labels.
    /// </summary>
    const double Top = 8, Bottom = 22;

    public Action<DateTime>? Click;
    DateTime _first;
    List<Dictionary<string, int>> _days = [];
    /// <summary>
    /// -1 while no day is hovered; only OnRender sets it.
    /// </summary>
    int _over = -1;

    public DayBars()
    {
        Height = 170;
        MouseLeftButtonUp += (_, _) => { if (_over >= 0) Click?.Invoke(_first.AddDays(_over)); };
    }

    /// <summary>Counts each connection on its local day, from the day of from to today.</summary>
    public void Set(IEnumerable<(long Ts, string Kind)> items, long from, long now)
    {
        _first = Fmt.Local(from).Date;
        // At least one day even if now precedes from; from 3 May 23:00 to 5 May 01:00 gives 3
        // days.
        int count = Math.Max(1, (Fmt.Local(now).Date - _first).Days + 1);
        _days = Enumerable.Range(0, count).Select(_ => new Dictionary<string, int>()).ToList();
        foreach (var (ts, kind) in items)
        {
            int day = (Fmt.Local(ts).Date - _first).Days;
            // Connections outside the range are dropped.
            if (day >= 0 && day < count) _days[day][kind] = _days[day].GetValueOrDefault(kind) + 1;
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, plot = h - Top - Bottom;
        if (w < 50 || _days.Count == 0) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));   // so it hears the pointer everywhere
        // At least 1, so a range with no connections divides by 1, not 0.
        int max = Math.Max(1, _days.Max(d => d.Values.Sum()));
        // The gap is 20% of a bar's step, at most 4: 300 wide over 30 days gives step 10, gap 2.
        double step = w / _days.Count, gap = Math.Min(4, step * 0.2);
        // Clamped so a pointer on the right edge still picks the last day.
        _over = Hover is { } p ? Math.Clamp((int)(p.X / step), 0, _days.Count - 1) : -1;

        for (int i = 0; i < _days.Count; i++)
        {
            double x = i * step, y = Top + plot;
            if (i == _over) dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(x, Top, step, plot), 3, 3);
            // Stacked from the bottom in the order Kind.All ranks the kinds.
            foreach (var kind in Kind.All)
            {
                if (!_days[i].TryGetValue(kind, out var n)) continue;
                // A day's segments add up to plot times its total over max, so the busiest day
                // fills the plot.
                double bh = plot * n / max;
                y -= bh;
                dc.DrawRectangle(Kit.KindColor(kind), null, new Rect(x + gap / 2, y, Math.Max(1, step - gap), bh));
            }
        }

        // The first, middle and last days name the axis.
        foreach (var i in new[] { 0, _days.Count / 2, _days.Count - 1 }.Distinct())
        {
            var t = Text(_first.AddDays(i).ToString("d MMM"), Kit.Dim);
            dc.DrawText(t, new Point(Math.Clamp(i * step + step / 2 - t.Width / 2, 0, w - t.Width), h - Bottom + 5));
        }

        if (_over >= 0 && Hover is { } pt)
        {
            var day = _days[_over];
            string[] lines = [_first.AddDays(_over).ToString("ddd d MMM yyyy"),
                $"{day.Values.Sum()} connection{(day.Values.Sum() == 1 ? "" : "s")}",
                .. Kind.All.Where(day.ContainsKey).Select(k => $"{Kind.Name(k)}: {day[k]}")];
            Tip(dc, lines, pt.X, pt.Y);
        }
        Cursor = _over >= 0 && Click is not null ? Cursors.Hand : Cursors.Arrow;
    }
}
