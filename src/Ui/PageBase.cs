using Portside.Core;

namespace Portside.Ui;

/// <summary>One page of the main window: its title, and what it does when shown and on each tick.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>The page has come on screen.</summary>
    public virtual void Shown() { }

    /// <summary>The latest data, about once a second while the page is on screen.</summary>
    public virtual void Update(LiveData d) { }
}
