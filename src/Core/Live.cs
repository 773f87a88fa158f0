namespace Portside.Core;

/// <summary>One notice for the notification window.</summary>
public sealed class Alert
{
    public string Type = "";
    public long DeviceId;
    public string Title = "", Message = "";
    /// <summary>Shows the Mark as known and Review buttons.</summary>
    public bool Actions;
}

/// <summary>A device attached now, with its open session.</summary>
public sealed class Attached
{
    public Device Device = new();
    public Session Session = new();
    public string InstanceId = "";
}

/// <summary>One row of the flags table.</summary>
public sealed class FlagRow
{
    public long Id, Ts, DeviceId, SessionId;
    public string Kind = "", Text = "";
    public bool Cleared;
}

/// <summary>What the window gets on each tick.</summary>
public sealed class LiveData
{
    public long Now;
    public int Rev;
    public bool Ready;
    public string Status = "";
    public IReadOnlyList<Attached> Connected = [];
    public bool Locked;
    /// <summary>Open flags.</summary>
    public int Flags;
    /// <summary>Devices whose status is still <see cref="Review.Needs"/>.</summary>
    public int NeedReview;
}
