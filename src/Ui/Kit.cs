using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Portside.Core;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Ellipse = System.Windows.Shapes.Ellipse;
using FontFamily = System.Windows.Media.FontFamily;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Portside.Ui;

/// <summary>The shared look - palette, common controls, and the home-made
/// pieces (badges, ticks, dots) that replace the stock theme.</summary>
public static class Kit
{
    // Hooks the main window fills in, so any screen can move to another.
    public static Action<string>? Navigate;
    public static Action<long>? OpenDevice;
    public static Action<long>? OpenHistory;

    // The period pills: label and number of days (0 = everything).
    public static readonly (string, int)[] Periods;

    // Dark defaults, so anything built before the first app.xaml resource
    // arrives is already in colour.
    public static readonly SolidColorBrush
        Bg = new(), Side = new(), Panel = new(), Panel2 = new(), Line = new(),
        Fg = new(), Dim = new(), Faint = new(), Accent = new(), Good = new(),
        Watch = new(), Bad = new(), Blue = new(), Violet = new(), Grey = new(),
        Teal = new(), Orange = new(), Pink = new();

    public static bool IsDark { get; private set; } = true;

    // Each hue in a dark and a light role, then the one-offs both themes
    // need - text on accent, hover/selected rows, inputs, the scroll thumb.
    private static readonly (string Name, SolidColorBrush? Dest, string Dark, string Light)[] Palette =
    [
        ("Bg",      Bg,      "#0D1117", "#F3F5F9"),
        ("Side",    Side,    "#10151D", "#FBFCFE"),
        ("Panel",   Panel,   "#151B26", "#FFFFFF"),
        ("Panel2",  Panel2,  "#1D2535", "#E8ECF3"),
        ("Line",    Line,    "#252F44", "#D6DCE7"),
        ("Fg",      Fg,      "#E7ECF5", "#172030"),
        ("Dim",     Dim,     "#8B98B0", "#57657C"),
        ("Faint",   Faint,   "#5E6B83", "#8592A6"),
        ("Accent",  Accent,  "#7B93FF", "#3F57D6"),
        ("Good",    Good,    "#3CCB7F", "#1A9A57"),
        ("Watch",   Watch,   "#F0B429", "#B37400"),
        ("Bad",     Bad,     "#EF5B5B", "#D23F3F"),
        ("Blue",    Blue,    "#4CC9F0", "#0B7FA8"),
        ("Violet",  Violet,  "#B08CFF", "#6B4BD8"),
        ("Grey",    Grey,    "#6B7890", "#8A96A8"),
        ("Teal",    Teal,    "#2FC4B2", "#0E8F82"),
        ("Orange",  Orange,  "#FF8E53", "#D9541E"),
        ("Pink",    Pink,    "#F27DA6", "#C2356B"),
        ("OnAccent", null,   "#0B1030", "#FFFFFF"),
        ("AccentHover", null, "#98ABFF", "#5870E6"),
        ("Selected", null,   "#1B2247", "#E1E6FD"),
        ("Hover",   null,    "#171E2B", "#EBEFF5"),
        ("Input",   null,    "#0D1117", "#FFFFFF"),
        ("Thumb",   null,    "#2C3850", "#C3CBD9"),
    ];

    // Widgets follow this, so a theme switch reaches screens built earlier.
    public static event Action? ThemeChanged;

    static Kit()
    {
        // Assigned here rather than inline so the whole static setup sits in one place ahead of
        // Apply. A value of 0 means no day limit.
        Periods = [("Today", 1), ("7 days", 7), ("30 days", 30), ("1 year", 365), ("All", 0)];
        // Runs on the first touch of Kit, possibly before App.xaml has loaded, so the held brushes
        // start dark; Application.Current may be null here and only the held brushes get filled.
        Apply(true);
    }

    /// <summary>Writes one palette into the brushes and the resources.</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (name, dest, darkHex, lightHex) in Palette)
        {
            // ColorConverter throws on a malformed hex string, so every entry in Palette must
            // parse or the static constructor fails and Kit is unusable for the rest of the run.
            var color = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex);
            // Only the mutable brushes are recoloured in place; code that captured Bg or Fg
            // directly sees the new hue without rebuilding, which is why they must never be
            // frozen.
            if (dest != null) dest.Color = color;                  // brushes programs hold
            // Resource entries are replaced with new frozen brushes rather than mutated, so only
            // DynamicResource lookups follow the switch; StaticResource lookups keep the old
            // colour. Skipped when no Application exists yet, leaving the held brushes as the only
            // carrier.
            if (Application.Current != null) Application.Current.Resources[name] = B(color);
        }
        // Raised after both the brushes and the resources are written, so handlers read the
        // finished palette.
        ThemeChanged?.Invoke();
    }

    /// <summary>dark/light from Settings ("system" follows Windows).</summary>
    public static void ApplyTheme(string theme)
        => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    private static bool SystemIsLight()
    {
        try
        {
            // The key is disposed on leaving the try, whether the read succeeded or not.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // The value is a DWORD, read back as int. A missing key or value gives null, which
            // fails the pattern and counts as dark, as does 0.
            return k?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }     // no such key - treat as dark
    }

    private static SolidColorBrush B(Color c)
    {
        // Frozen brushes cannot change later, so Alpha copies and resource entries never follow a
        // theme switch; they must be rebuilt on ThemeChanged.
        var b = new SolidColorBrush(c); b.Freeze(); return b;   // as the parser makes them
    }

    /// <summary>A brush of the same hue with a new alpha - row fills, chips.</summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
    {
        // Reads the brush's colour at call time, so the result is a snapshot of the current theme.
        // Example: Good in dark with a = 0x33 gives #333CCB7F.
        var c = b.Color;
        return B(Color.FromArgb(a, c.R, c.G, c.B));
    }

    // One hue per device class: the dot beside a device, a printer's badge.
    public static SolidColorBrush KindColor(string kind) => kind switch
    {
        Kind.Storage => Accent,  Kind.Phone => Violet,  Kind.Printer => Pink,
        Kind.Camera => Good,     Kind.Network => Teal,  Kind.Audio => Blue,
        Kind.Keyboard => Orange, Kind.Mouse => Watch,   Kind.Hub => Grey,
        _ => Faint,
    };

    // The colour of a device's review status.
    public static SolidColorBrush StatusColor(int status) => status switch
    {
        Review.Known => Good, Review.Unknown => Bad, _ => Watch,
    };

    // ---- atoms --------------------------------------------------------

    /// <summary>One line of text. Trimmed by default, [wrap] for cells that must show all.</summary>
    public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false,
                              bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>The small ALL-CAPS label over a panel.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
    };

    /// <summary>A rounded, outlined surface.</summary>
    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child,
    };

    public static Border Titled(string title, UIElement body) => Titled(Caption(title), body);

    /// <summary>[caption] over [body], in a card - for a caption that is a toolbar.</summary>
    public static Border Titled(TextBlock caption, UIElement body)
    {
        var col = new StackPanel();
        col.Children.Add(caption);
        col.Children.Add(body);
        return Card(col);
    }

    /// <summary>Children stacked with vertical spacing between them.</summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // Only items after the first gain the gap, added to whatever top margin they already
            // had, so calling twice on the same element stacks the gap twice.
            if (i > 0 && kids[i] is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>Children side by side, [gap] apart - cards, rows of controls.</summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (int i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(weights != null ? weights[i] : 1, GridUnitType.Star),
            });
            if (kids[i] is FrameworkElement f)
                f.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    /// <summary>[left] filling the row, with [button] fixed at its right - the
    /// Search/Export toolbars, whose control must not grow when the window does.</summary>
    public static DockPanel Bar(UIElement left, Button button, TextBlock note)
    {
        var d = new DockPanel();
        button.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(button, Dock.Right);
        d.Children.Add(button);
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(note, Dock.Right);
        d.Children.Add(note);
        // DockPanel's LastChildFill stretches only the final child, so left must be added after
        // the docked button and note.
        d.Children.Add(left);     // last = takes the remaining width
        return d;
    }

    /// <summary>A row of figure cards, one per figure.</summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    /// <summary>A filled round marker - a printer's badge, a status mark.</summary>
    public static Ellipse Dot(Brush fill, double size = 10) => new()
    {
        Width = size, Height = size, Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Radio-button pills, one per option; [pick] gets the picked value.</summary>
    public static StackPanel Pills((string, int)[] options, int initial, Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call keeps separate pill bars from unchecking one another, since
        // RadioButtons with the same GroupName are exclusive window-wide.
        var group = Guid.NewGuid().ToString();     // radios stay exclusive in one bar
        foreach (var (label, value) in options)
        {
            // FindResource throws if the Pill style is not loaded, so this needs the app resources
            // present.
            var b = new RadioButton { Content = label, Style = (Style)Application.Current.FindResource("Pill"),
                                      GroupName = group, IsChecked = value == initial, Tag = value };
            // Setting IsChecked in the initializer happens before this handler is attached, so the
            // initial pick does not fire pick.
            b.Checked += (_, _) => pick(value);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>Lets the controls of [pills] wrap onto a second line when a
    /// window is narrower than they are together - a StackPanel never wraps,
    /// and its controls kept the bottom line's height, tearing Export off it.</summary>
    public static WrapPanel Wrap(StackPanel pills)
    {
        // The -8 bottom margin cancels the 8 each child adds below itself, so the last line does
        // not leave extra space.
        var w = new WrapPanel { Margin = new Thickness(0, 0, 0, -8) };
        // The list is copied first because removing from Children while enumerating it would
        // throw. An element can have only one visual parent, so it must leave pills before joining
        // the wrap.
        foreach (var f in pills.Children.Cast<FrameworkElement>().ToList())
        {
            pills.Children.Remove(f);
            f.Margin = new Thickness(0, 0, 0, 8);
            w.Children.Add(f);
        }
        return w;
    }

    /// <summary>Asks where to save a CSV; name [name]-[today].csv, or null.</summary>
    public static string? AskCsvFile(string name) => AskFile(name, "csv", "CSV file");

    /// <summary>Runs [write] against a path from [AskCsvFile], shows the outcome in [note] -
    /// the code every screen's Export button shared, word for word bar the noun.</summary>
    public static void RunExport(TextBlock note, string name, string what, Func<string, int> write)
    {
        string? path = AskCsvFile(name);
        // A cancelled dialog leaves note untouched.
        if (path is null) return;
        try
        {
            // write returns the count shown in the message; any exception it throws is reported in
            // note rather than propagating.
            int n = write(path);
            note.Foreground = Good;
            note.Text = $"Saved {n:N0} {what}.";
        }
        catch (Exception e)
        {
            note.Foreground = Bad;
            note.Text = "Could not save: " + e.Message;
        }
    }

    /// <summary>A bordered panel: a title row with a Close link and [body]
    /// under it, stacked between rows - the shape of every detail card.</summary>
    public static Border Detail(string title, Action close, params UIElement[] body)
    {
        var link = T("Close", 12.5, Accent);
        link.Cursor = Cursors.Hand;
        link.MouseLeftButtonUp += (_, _) => close();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(link, Dock.Right);
        head.Children.Add(link);
        head.Children.Add(T(title, 16, bold: true));
        var col = new StackPanel();
        col.Children.Add(head);
        foreach (var b in body)
        {
            // Count > 1 means the head and at least one body item are already in, so the first
            // body item keeps its own margin and only later ones get the 16 spacing.
            if (b is FrameworkElement f && col.Children.Count > 1)
                f.Margin = new Thickness(0, 16, 0, 0);
            col.Children.Add(b);
        }
        var card = Card(col, 20);
        card.BorderBrush = Accent;
        return card;
    }

    /// <summary>Scrolls [card] into view once layout has opened it - the time
    /// a detail card is left far above the table a click came from otherwise.</summary>
    public static void Reveal(FrameworkElement card) =>
        card.Dispatcher.BeginInvoke(new Action(card.BringIntoView), System.Windows.Threading.DispatcherPriority.Background);

    /// <summary>A two-column card of label/value rows (rows with an empty or "–"
    /// value are left out). [withSource] adds a dimmer third column for the wmic
    /// name a decoded value came from.</summary>
    public static Table Facts(IEnumerable<string[]> rows, bool withSource = false)
    {
        var t = withSource
            ? new Table(("", 1.5, false), ("", 1.2, false), ("", 1.5, false))
            : new Table(("", 1, false), ("", 2.7, false));
        // Rows need a value in position 1; empty and "–" values are dropped, and so are rows
        // shorter than two entries.
        t.SetRows(rows.Where(r => r.Length > 1 && !string.IsNullOrEmpty(r[1]) && r[1] != "–").ToList(),
                  (_, c) => c switch { 1 => Fg, 0 => Dim, _ => Faint },
                  "Nothing to show yet.", null, true);
        return t;
    }

    /// <summary>An accent, clickable label - Show all, where a list collapses.</summary>
    public static TextBlock Link(string text, Action click, double size = 12.5)
    {
        var l = T(text, size, Accent);
        l.Cursor = Cursors.Hand;
        l.MouseLeftButtonUp += (_, _) => click();
        return l;
    }

    /// <summary>Opens [url] in the default browser (a ms-settings: page included).</summary>
    public static void Open(string url)
    {
        try
        {
            // UseShellExecute is needed for a URL or ms-settings: page to go to its registered
            // handler rather than being started as an executable. The returned process may be
            // null, and it is disposed straight away because nothing waits on it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>Save-file dialog, "[name]-[today].[ext]" suggested; null if cancelled.</summary>
    public static string? AskFile(string name, string ext, string kind)
    {
        var d = new SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.{ext}",
            Filter = $"{kind} (*.{ext})|*.{ext}", DefaultExt = "." + ext,
        };
        // ShowDialog returns bool?, so only an explicit true counts as a choice.
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>A full-width text view selectable for copying without the user forming
    /// a selection by dragging a one-pixel line of wrapped text - the busiest holders
    /// (a device's wmic readout, a probe, a four-line HID report) were all dead inside.</summary>
    public static TextBox Raw(string text) => new()
    {
        Text = text, IsReadOnly = true, TextAlignment = TextAlignment.Left,
        TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), FontSize = 12,
        AcceptsReturn = true, MaxHeight = 320,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>A ghost (outlined) button.</summary>
    public static Button Ghost(string text, Action click)
    {
        // Needs the Ghost style in the app resources, or FindResource throws.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Ghost"),
                             Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    public static CheckBox Check(string text) => new()
    {
        Content = text, Foreground = Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Several controls in a row, vertically centred - a small form line.</summary>
    public static StackPanel Inline(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(k);
        }
        return p;
    }
}

/// <summary>A big figure over a caption. [Set] changes it as a home's own data
/// arrives, no matter which one (Devices, Printers, Activity, …) built it.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value;
    private readonly TextBlock _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        // The dash stays until Set supplies a real figure.
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: true));
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        // A null color resets to the default text brush, so a colour from an earlier call does not
        // linger.
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        // The caption line is collapsed when sub is null or empty, so it takes no space below the
        // figure.
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}
