/*
 * Builds the main window entirely in code. A fixed-width left column holds the logo, page
 * navigation, connection status and licence label, and a right column holds a title row over a
 * scrolling page. Pages are registered under string keys, and every navigation path checks
 * Licensing.Full first, falling back to the lock screen when it is false. Live data arrives
 * through OnData, is cached in _last, updates the status area and nav counts, and is passed to the
 * visible page. ShowLicence runs on Licensing.Changed and whenever OnData notices a licence
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Portside.Core;

namespace Portside;
using Portside.Ui;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Used by TitleBar to match the system title bar to the app theme.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Both maps share the page keys given to AddPage; OnData indexes "Flagged" and "Devices"
    /// directly, so those pages must stay registered.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0)
    };
    readonly TextBlock _title = Kit.T("", 22, null, true, false),
        _machine = Kit.T("", 12.5, Kit.Dim, false, false),
        _status = Kit.T("Starting…", 12, Kit.Dim, false, true),
        _licence = Kit.T("", 12, Kit.Dim, true, false);
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    readonly Grid _app;
    readonly LockScreen _lock = new();
    readonly DevicesPage _devices;
    readonly HistoryPage _history;
    PageBase? _current;
    /// <summary>
    /// Remembered so that relocking and unlocking can return to the last page.
    /// </summary>
    string _currentKey = "Connected";
    /// <summary>
    /// Starts true so that the first unlock goes to _currentKey rather than being forced back to
    /// Connected.
    /// </summary>
    bool _wasFull = true;
    LiveData? _last;
    /// <summary>
    /// Needs both arguments; when set, OnData leaves the machine name out of the header.
    /// </summary>
    public static readonly bool StoreShots = Environment.GetCommandLineArgs().Contains("--shot")
                                             && Environment.GetCommandLineArgs().Contains("--store-shots");
    /// <summary>
    /// The Closing handler cancels and hides the window unless this is set.
    /// </summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Portside"; Width = 1240; Height = 820; MinWidth = 1000; MinHeight = 600;
        Background = Kit.Bg; FontFamily = new FontFamily("Segoe UI"); WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true; TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Left nav
        AddPage("Connected", "\uE88E", new ConnectedPage());
        AddPage("History", "\uE81C",  _history = new HistoryPage());
        AddPage("Devices", "\uE772",  _devices = new DevicesPage());
        AddPage("Charts", "\uE9D2",  new ChartsPage());
        AddPage("Flagged", "\uE7C1", new FlaggedPage());
        AddPage("Controls", "\uE72E", new ControlsPage());
        AddPage("Settings", "\uE713", new SettingsPage());
        AddPage("Licence", "\uE8D7",  new LicencePage());

        // Pages navigate through these Kit hooks; each one shows the lock screen instead when the
        // licence is not full.
        Kit.Navigate = Go;
        Kit.OpenDevice = OpenDevice;
        Kit.OpenHistory = id => { if (!Licensing.Full) { ShowLicence(); return; } _history.ShowDevice(id); Go("History"); };

        var side = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        side.Children.Add(Logo(26));
        var name = Kit.T("Portside", 19, null, true); name.Margin = new Thickness(11, 0, 0, 0); name.VerticalAlignment = VerticalAlignment.Center;
        side.Children.Add(name);

        var nav = new StackPanel();
        foreach (var r in _nav.Values) nav.Children.Add(r);

        var statusRow = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        statusRow.Children.Add(_statusDot);
        statusRow.Children.Add(_status);
        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        // DockPanel fills with its last child, so side sits at the top, statusRow at the very
        // bottom, _licence just above it, and nav takes the space left over.
        var leftCol = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(side, Dock.Top);
        DockPanel.SetDock(statusRow, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        leftCol.Children.Add(side);
        leftCol.Children.Add(statusRow);
        leftCol.Children.Add(_licence);
        leftCol.Children.Add(nav);

        // Right: title row + scrolling page
        var titleRow = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        _machine.VerticalAlignment = VerticalAlignment.Bottom;
        _machine.Margin = new Thickness(0, 0, 0, 4);
        // Docked right before _title is added, so the title fills the rest of the row.
        DockPanel.SetDock(_machine, Dock.Right);
        titleRow.Children.Add(_machine);
        titleRow.Children.Add(_title);
        var rightCol = new DockPanel();
        DockPanel.SetDock(titleRow, Dock.Top);
        rightCol.Children.Add(titleRow);
        rightCol.Children.Add(_scroll);

        _app = new Grid { Background = Kit.Bg };
        _app.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        _app.ColumnDefinitions.Add(new ColumnDefinition());
        // Shares column 0 with leftCol and is aligned right, so it draws a 1-pixel divider on the
        // left column's edge.
        var sep = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        _app.Children.Add(leftCol);
        _app.Children.Add(sep);
        Grid.SetColumn(rightCol, 1);
        _app.Children.Add(rightCol);

        // Subscribed before the first ShowLicence so that later status changes swap between the
        // app and the lock screen.
        Licensing.Changed += ShowLicence;
        ShowLicence();
        if (Licensing.Full) Go("Connected");

        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        // Hiding keeps the window and its pages alive for reuse.
        Closing += (_, e) => { if (Quitting) return; e.Cancel = true; Hide(); };
        try
        {
            // Takes the icon from the running executable; any failure leaves the default icon in
            // place.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    public static UIElement Logo(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        // Fant scaling keeps the logo smooth when it is drawn smaller than its source.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);
        return image;
    }

    void ShowLicence()
    {
        var status = Licensing.Status;
        var full = Licensing.Full;
        _licence.Text = Licensing.ShortLabel(status);
        // Every state other than Licensed uses the accent colour so it stands out.
        _licence.Foreground = status.State == Mint.Client.LicenceState.Licensed ? Kit.Dim : Kit.Accent;
        if (full)
        {
            // Returns to Connected if the last page was Licence or the window was locked before;
            // otherwise it reopens the last page.
            if (Content != _app) { Content = _app; Go(_currentKey == "Licence" || !_wasFull ? "Connected" : _currentKey); }
            else if (_last != null && IsVisible) _current?.Update(_last);
        }
        else
        {
            if (Content != _lock)
            {
                // Detaching the page and clearing _current means Show rebuilds the view on unlock.
                _scroll.Content = null; _current = null; Content = _lock;
            }
        }
        // Runs on every call while locked, so the lock screen reflects the latest status.
        if (!full) _lock.Render();
        _wasFull = full;
    }

    void AddPage(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // Tag carries the icon glyph for the "Nav" style from application resources; GroupName
        // keeps only one item checked.
        var r = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        // The click has already checked the radio button, so only Show is needed here.
        r.Click += (_, _) => Show(key);
        _nav[key] = r;
    }

    public IEnumerable<string> PageKeys => _pages.Keys;
    /// <summary>
    /// Unknown keys are ignored; setting IsChecked keeps the nav highlight in step with the page
    /// shown.
    /// </summary>
    public void Go(string key) { if (!Licensing.Full) { ShowLicence(); return; } if (!_nav.TryGetValue(key, out var r)) return; r.IsChecked = true; Show(key); }
    public void OpenDevice(long id) { if (!Licensing.Full) { ShowLicence(); return; } _devices.ShowDevice(id); Go("Devices"); }

    void Show(string key)
    {
        if (!Licensing.Full) { ShowLicence(); return; }
        _currentKey = key;
        var page = _pages[key];
        _current = page; _title.Text = page.Title;
        var wrap = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // A WPF element can have only one parent, so the page is taken out of its previous wrapper
        // before it is put in a new one.
        if (page.Parent is Border parent) parent.Child = null;
        wrap.Child = page;
        _scroll.Content = wrap;
        _scroll.ScrollToTop();
        page.Shown();
        // Gives a freshly shown page the latest data at once instead of waiting for the next
        // OnData.
        if (_last != null) page.Update(_last);
    }

    public void OnData(LiveData d)
    {
        _last = d;
        // Shows the day name, day, short month and 24-hour time after the optional machine name.
        _machine.Text = (StoreShots ? "" : Environment.MachineName + "  ·  ") + $"{Fmt.Local(d.Now):ddd d MMM, HH:mm}";
        var full = Licensing.Full;
        _statusDot.Fill = d.Ready ? Kit.Good : Kit.Watch;
        // An empty status shows "Working…", a ready one appends the attached count, and any other
        // status is shown as it is.
        _status.Text = d.Status == "" ? "Working…" : d.Ready ? $"{d.Status}  ·  {d.Connected.Count} attached" : d.Status;
        _nav["Flagged"].Content = d.Flags > 0 ? $"Flagged  ({d.Flags})" : "Flagged";
        _nav["Devices"].Content = d.NeedReview > 0 ? $"Devices  ({d.NeedReview} to review)" : "Devices";
        // Reload raises no event, so a change in Full or in the label is caught here. ShowLicence
        // already refreshes the page with _last, so the method returns.
        if (full != _wasFull || !_licence.Text.StartsWith(Licensing.ShortLabel(Licensing.Status))) { ShowLicence(); return; }
        if (full && IsVisible) _current?.Update(d);
    }

    void TitleBar()
    {
        try
        {
            // The handle is zero until the window source exists, which is why this also runs on
            // SourceInitialized and on theme changes.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            int dark = Kit.IsDark ? 1 : 0;
            // A non-zero result means the first attribute id failed, so the older id is tried with
            // the same 1 or 0 value.
            if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0) DwmSetWindowAttribute(h, 19, ref dark, 4); // 20 new, 19 old
        }
        catch { }
    }
}
