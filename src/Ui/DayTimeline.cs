using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Portside.Core;

namespace Portside.Ui;

/// <summary>
/// A day, hour by hour, with one band per device that was attached then.
/// You can see where the gaps were and which devices overlapped. Bands stop at the present when the
/// device is still there.
/// </summary>
public sealed class DayTimeline : Chart
{
    /// <summary>
    /// Top leaves room for the hour labels above the first band, and LeftPad is the column kept for
    /// the device names.
    /// </summary>
    const double Top = 22, RowH = 26, LeftPad = 190;

    public sealed record Row(long DeviceId, string Name, string Kind, List<Bar> Bars);
    public sealed record Bar(long From, long To, bool Open, string Note);

    List<Row> _rows = new();
    long _start, _end, _now;           // the day being shown, midnight to midnight, and the moment that is "now"
    public Action<long>? Click;
    long _overDevice;                  // the device under the pointer, for the click

    public DayTimeline()
    {
        Height = 80;
        MouseLeftButtonUp += (_, _) => { if (_overDevice > 0) Click?.Invoke(_overDevice); };
    }

    public void Set(List<Row> rows, DateTime day, long now)
    {
        _rows = rows;
        _start = Fmt.Unix(day.Date);
        _end = Fmt.Unix(day.Date.AddDays(1));
        _now = now;
        // An empty day still keeps one row of height, so the "nothing plugged in" line has
        // somewhere to sit.
        Height = Top + Math.Max(1, rows.Count) * RowH + 12;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w < 300 || _start == 0) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));   // so it hears the pointer everywhere

        double left = LeftPad, right = w - 10, pw = right - left;
        // Times are in milliseconds, and anything outside the day is clamped to its edges. With a
        // 600-pixel plot, 06:00 lands 150 pixels in (on a day the clocks do not change).
        double X(long t) => left + Math.Clamp((t - _start) / (double)(_end - _start), 0, 1) * pw;
        var hour = new Pen(Kit.Line, 1);

        // Hours. Every three hours is a line and a label; hourly would turn into a fence post.
        for (int hh = 0; hh <= 24; hh += 3)
        {
            // Rounding and then adding half a pixel puts a 1-pixel line on a single device pixel
            // instead of blurring it across two.
            double x = Math.Round(X(Fmt.Unix(Fmt.Local(_start).AddHours(hh)))) + .5;
            dc.DrawLine(hour, new Point(x, Top - 4), new Point(x, h - 6));
            var t = Text($"{hh:00}:00", Kit.Dim);
            // The label is pulled left when centring it would run past the right edge, as 24:00
            // would.
            dc.DrawText(t, new Point(Math.Min(x - t.Width / 2, w - t.Width), 0));
        }

        // The present, while the day shown is today.
        if (_now >= _start && _now < _end)
        {
            double x = Math.Round(X(_now)) + .5;
            dc.DrawLine(new Pen(Kit.Accent, 1) { DashStyle = DashStyles.Dash }, new Point(x, Top - 4), new Point(x, h - 6));
        }

        // The hovered device is worked out again on every render, so a click goes to whatever row
        // was drawn under the pointer last; an empty day has none.
        _overDevice = 0;
        if (_rows.Count == 0)
        {
            var t = Text("Nothing was plugged in on this day, as far as Portside recorded", Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, 28));
            Cursor = Cursors.Arrow;
            return;
        }

        string[]? tipLines = null;

        for (int r = 0; r < _rows.Count; r++)
        {
            var row = _rows[r];
            double y = Top + r * RowH;
            bool over = Hover is { } p && p.Y >= y && p.Y < y + RowH;
            if (over)
            {
                dc.DrawRoundedRectangle(Kit.Panel2, null, new Rect(0, y, w, RowH - 2), 4, 4);
                _overDevice = row.DeviceId;
            }

            // The name, trimmed so it stays clear of the bands.
            dc.DrawEllipse(Kit.KindColor(row.Kind), null, new Point(9, y + RowH / 2 - 1), 4, 4);
            var name = Text(row.Name, Kit.Fg, 12);
            name.MaxTextWidth = left - 30;
            name.MaxLineCount = 1;
            name.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(name, new Point(20, y + (RowH - 2 - name.Height) / 2));

            foreach (var bar in row.Bars)
            {
                // A very short connection still gets a bar at least 3 pixels wide, so it stays
                // visible and can be hovered.
                double x = X(bar.From), x2 = Math.Max(X(bar.To), x + 3);
                var rect = new Rect(x, y + 5, x2 - x, RowH - 12);
                dc.DrawRoundedRectangle(Kit.KindColor(row.Kind), null, rect, 3, 3);
                // The 2-pixel slack on each side makes thin bars easier to hit. When bars overlap,
                // the last one drawn supplies the tip.
                if (over && Hover is { } m && m.X >= x - 2 && m.X <= x2 + 2)
                    tipLines = [row.Name, $"{Fmt.Local(bar.From):HH:mm:ss} to {(bar.Open ? "now, still connected" : Fmt.Local(bar.To).ToString("HH:mm:ss"))}", $"{Fmt.Span(bar.To - bar.From)}{bar.Note}"];
            }
        }

        // The tip is drawn after every row, so no later band can paint over it.
        if (tipLines is not null && Hover is { } pt) Tip(dc, tipLines, pt.X, pt.Y);
        Cursor = _overDevice > 0 && Click is not null ? Cursors.Hand : Cursors.Arrow;
    }
}
