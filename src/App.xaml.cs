using System.Windows.Threading;
using Microsoft.Win32;
using Portside.Core;
using Portside.Ui;
using Forms = System.Windows.Forms;

namespace Portside;

/// <summary>
/// The start. Either the elevated copy that switches the USB-storage policy and exits, or the
/// program: the store, the watcher while the licence allows it, the tray icon and the window, fed
/// once a second.
/// </summary>
public partial class App : Application
{
    /// <summary>The store, open for the whole run.</summary>
    public static Db? Data { get; private set; }

    /// <summary>The running watcher, or null while the licence does not allow one.</summary>
    public static Watcher? Watch { get; private set; }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<Window> _notices = [];
    private MainWindow? _window;
    private Forms.NotifyIcon? _tray;
    private Thread? _thread;
    private CancellationTokenSource? _stop;
    private bool _importPending;
    private int _countedRev = -1, _flags, _needReview;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var data = Array.IndexOf(args, "--data");
        if (data >= 0 && data + 1 < args.Length) Paths.DataDir = args[data + 1];
        // Status asks the client only once its first minute after the PC's start has passed, so the
        // licence (under the data folder) is read here, before anything asks Licensing.Full.
        Licensing.Reload();
        var policy = Array.IndexOf(args, "--policy");
        if (policy >= 0)
        {
            Shutdown(SwitchPolicy(args.Skip(policy + 1).ToArray()));
            return;
        }

        Data = new Db();
        Kit.ApplyTheme(Data.LoadSettings().Theme);
        SettingsPage.AutostartFirstRun();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // The first run's import is told in a balloon once the watcher has done it.
        _importPending = Data.GetState<ImportStats>("import") is null;

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Portside", null, (_, _) => ShowWindow());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon
        {
            Text = "Portside", ContextMenuStrip = menu, Visible = true,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
        };
        _tray.DoubleClick += (_, _) => ShowWindow();

        _window = new MainWindow();
        MainWindow = _window;
        if (!args.Contains("--tray")) _window.Show();

        Licensing.Changed += RunWatcherWhileFull;
        _timer.Tick += (_, _) => Tick();
        Tick();
        _timer.Start();
    }

    /// <summary>
    /// The copy Policy.Request starts with administrator rights: 0 when the policy is set, 2 when it
    /// would switch something on without a licence, 1 when it failed.
    /// </summary>
    private static int SwitchPolicy(string[] words)
    {
        bool block = words.ElementAtOrDefault(0) == "block", readOnly = words.ElementAtOrDefault(1) == "readonly";
        try
        {
            var now = Policy.Read();
            // Without a licence a switch can only be turned off.
            if (((block && !now.Block) || (readOnly && !now.ReadOnly)) && !Licensing.Full) return 2;
            Policy.Apply(block, readOnly);
            return 0;
        }
        catch (Exception e)
        {
            Log.Write("USB storage policy, switching: " + e.Message);
            return 1;
        }
    }

    private static void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock) Watcher.Locked = true;
        else if (e.Reason == SessionSwitchReason.SessionUnlock) Watcher.Locked = false;
    }

    /// <summary>After an edit: the pages reload on the next tick.</summary>
    public static void Touch()
    {
        if (Watch is { } watch) watch.Refresh();
        else Watcher.Revision++;
    }

    /// <summary>Quits so the installer can replace the program's files.</summary>
    public static void QuitForUpdate() => ((App)Current).Quit();

    /// <summary>The watcher runs on its own thread only while the licence gate is open.</summary>
    private void RunWatcherWhileFull()
    {
        var full = Licensing.Full;
        if (full && Watch is null)
        {
            var watch = new Watcher();
            var db = Data!;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _thread = new Thread(() => watch.Run(db, token)) { IsBackground = true, Name = "Watcher" };
            Watch = watch;
            _thread.Start();
        }
        else if (!full && Watch is not null)
            StopWatcher();
    }

    private void StopWatcher()
    {
        _stop?.Cancel();
        _thread?.Join(TimeSpan.FromSeconds(10));
        Watch = null;
        _thread = null;
    }

    private void Tick()
    {
        RunWatcherWhileFull();
        var db = Data!;
        var rev = Watcher.Revision;
        // The counts are read again only when something changed.
        if (rev != _countedRev)
        {
            _countedRev = rev;
            _flags = db.Flags().Count;
            _needReview = db.Devices(Fmt.Now).Count(d => d.Status == Review.Needs);
        }
        _window!.OnData(new LiveData
        {
            Now = Fmt.Now, Rev = rev, Ready = Watcher.Ready, Status = Watcher.StatusText, Connected = Watcher.Connected,
            Locked = Watcher.Locked, Flags = _flags, NeedReview = _needReview,
        });
        while (Watch is { } watch && watch.Alerts.TryDequeue(out var alert))
            Notify(alert);
        if (_importPending && Watcher.Ready && db.GetState<ImportStats>("import") is { } s)
        {
            _importPending = false;
            _tray!.ShowBalloonTip(8000, "Portside",
                $"Read what Windows remembers about {s.Devices:N0} USB devices: {s.Registry + s.Usbstor + s.SetupLog + s.EventLog:N0} dated records are now in the history.",
                Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>A small window in the corner of the screen for one alert, above those already shown.</summary>
    private void Notify(Alert alert)
    {
        var window = new Window
        {
            Title = alert.Title, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, Width = 380, SizeToContent = SizeToContent.Height,
            Background = Kit.Panel, BorderBrush = Kit.Accent, BorderThickness = new Thickness(1),
        };
        var buttons = Kit.Inline();
        if (alert.Actions)
        {
            buttons.Children.Add(Kit.Btn("Mark as known", () => { Data!.SetStatus(alert.DeviceId, Review.Known); Touch(); window.Close(); }));
            buttons.Children.Add(Kit.Ghost("Review", () => { ShowWindow(); Kit.OpenDevice?.Invoke(alert.DeviceId); window.Close(); }));
        }
        buttons.Children.Add(Kit.Ghost("Close", window.Close));
        window.Content = new Border
        {
            Padding = new Thickness(16),
            Child = Kit.Stack(10, Kit.T(alert.Title, 14, null, true, true), Kit.T(alert.Message, 12.5, Kit.Dim, false, true), buttons),
        };
        var below = _notices.Sum(n => n.ActualHeight + 8);
        window.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - 12;
            window.Top = area.Bottom - window.ActualHeight - 12 - below;
        };
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timeout.Tick += (_, _) => window.Close();
        window.Closed += (_, _) => { timeout.Stop(); _notices.Remove(window); };
        _notices.Add(window);
        window.Show();
        timeout.Start();
    }

    private void ShowWindow()
    {
        _window!.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void Quit()
    {
        _timer.Stop();
        if (_window is not null)
        {
            _window.Quitting = true;
            _window.Close();
        }
        foreach (var notice in _notices.ToList()) notice.Close();
        StopWatcher();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _tray?.Dispose();
        Data?.Dispose();
        Shutdown();
    }
}
