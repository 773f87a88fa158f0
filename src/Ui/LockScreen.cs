namespace Portside.Ui;

/// <summary>What the window shows while Portside may not run: the logo, the licence state and the key entry.</summary>
public sealed class LockScreen : UserControl
{
    private readonly TextBlock _state = Kit.T("", 15, Kit.Dim, false, true);

    public LockScreen()
    {
        Background = Kit.Bg;
        var head = Kit.Inline(MainWindow.Logo(40), new Border { Width = 12 }, Kit.T("Portside", 26, null, true));
        var page = new LicencePage();
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                MaxWidth = 760, Padding = new Thickness(26, 40, 26, 26),
                Child = Kit.Stack(18, head, _state, page),
            },
        };
    }

    public void Render() => _state.Text = Licensing.ShortLabel(Licensing.Status) + ". Enter a licence key to start Portside again.";
}
