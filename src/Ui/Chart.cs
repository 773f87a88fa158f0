using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;

namespace Portside.Ui;

/// <summary>What the drawn charts share: the pointer, text, and a tip box.</summary>
public abstract class Chart : FrameworkElement
{
    /// <summary>Where the pointer is over the chart, or null when it is elsewhere.</summary>
    protected Point? Hover { get; private set; }

    protected Chart()
    {
        MouseMove += (_, e) => { Hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { Hover = null; InvalidateVisual(); };
        // The brushes are recoloured in place, but what was drawn with them is not redrawn by itself.
        Kit.ThemeChanged += InvalidateVisual;
    }

    protected FormattedText Text(string text, Brush brush, double size = 11) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>A box of lines beside the pointer, turned back inside the chart near its edges.</summary>
    protected void Tip(DrawingContext dc, string[] lines, double x, double y)
    {
        var texts = lines.Select((l, i) => Text(l, i == 0 ? Kit.Fg : Kit.Dim, 12)).ToList();
        double w = texts.Max(t => t.Width) + 20, h = texts.Sum(t => t.Height) + 14;
        double left = x + 14 + w > ActualWidth ? Math.Max(0, x - 14 - w) : x + 14;
        double top = Math.Clamp(y - h / 2, 0, Math.Max(0, ActualHeight - h));
        dc.DrawRoundedRectangle(Kit.Panel, new Pen(Kit.Line, 1), new Rect(left, top, w, h), 6, 6);
        double at = top + 7;
        foreach (var t in texts)
        {
            dc.DrawText(t, new Point(left + 10, at));
            at += t.Height;
        }
    }
}
