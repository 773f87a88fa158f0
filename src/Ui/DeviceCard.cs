using System.Windows;
using System.Windows.Controls;
using Portside.Core;

namespace Portside.Ui;

/// <summary>
/// One device, in full: what it is, when it arrived and when it went, where it was plugged in, and what Windows
/// has kept about it. Lines with nothing to say are left out, so a machine missing one of these just loses the
/// line instead of showing a blank.
/// </summary>
public static class DeviceCard
{
    /// <summary>When a session began, and how believable that moment is.</summary>
    public static string Since(Session s) => s.ConnectSrc switch
    {
        "windows"  => Fmt.WhenSec(s.ConnectTs) + " (before Portside started; the time is Windows' own record)",
        "estimate" => "at least " + Fmt.WhenSec(s.ConnectTs) + " (it was already attached when Portside started)",
        _          => Fmt.WhenSec(s.ConnectTs),
    };

    /// <summary>
    /// A session with no disconnect time is still open, and its source is not looked at.
    /// </summary>
    public static string Until(Session s) => s.DisconnectTs is { } t ? s.DisconnectSrc switch
    {
        "windows"  => Fmt.WhenSec(t) + " (Portside was not running; the time is Windows' own record)",
        "estimate" => "about " + Fmt.WhenSec(t) + " (Portside was not running; this is the last time it knew the device was attached)",
        "eject"    => Fmt.WhenSec(t) + " (ejected from Portside)",
        _          => Fmt.WhenSec(t),
    } : "Still connected";

    /// <summary>The port it is in, the USB hub it hangs off, or both.</summary>
    public static string Where(Session s) => s.Port != "" && s.Hub != "" ? s.Port + " on " + s.Hub : s.Port != "" ? s.Port : s.Hub;

    /// <summary>Each part of a drive, with what it said when it was seen and what it said last.</summary>
    public static IEnumerable<string[]> VolumeFacts(Session s)
    {
        // Once the session has ended, FreeLast is the last reading taken before removal rather
        // than a live one.
        var over = s.DisconnectTs is not null;
        foreach (var v in s.Volumes)
        {
            // A capacity of zero means there is no size to report, so that drive gets a single
            // line and no free-space line.
            if (v.Capacity == 0) { yield return ["Drive " + v.Letter, "No media, or the volume could not be read"]; continue; }
            var label = v.Label == "" ? "no label" : "\"" + v.Label + "\"";
            yield return ["Drive " + v.Letter, $"{label}, {v.Fs}, {Fmt.Size(v.Capacity)}"];
            yield return ["Free space",
                $"{Fmt.Size(v.FreeConnect)} when connected; {Fmt.Size(v.FreeLast)} {(over ? "when last read before it was disconnected" : "now")} " +
                $"({Fmt.Delta(v.FreeConnect, v.FreeLast)}" +
                $"{(over && s.DisconnectSrc != "eject" ? ", read at most a minute before removal" : "")})"];
        }
    }

    public static Border Build(Device d, Attached? attached, Action close)
    {
        // Every edit below writes straight to the store and then calls App.Touch, so other views
        // can pick up the change.
        var db = App.Data;

        // The numbers and words first.
        List<string[]> facts =
        [
            ["Type", Kind.Describe(d.Kind, d.Functions, d.Detail)],
            ["Vendor", d.Vendor == "" ? "Not in the USB ID list" : d.Vendor],
            ["Vendor ID : product ID", d.Ids],
            ["Serial number", d.HasSerial ? d.Serial : "None. Two identical devices of this model cannot be told apart, so they share this entry."],
            ["Name from the device", d.Label != "" ? d.Name : ""],
            ["Status", Review.Name(d.Status)],
            ["First seen by Portside", d.FirstSeen > 0 ? Fmt.When(d.FirstSeen) : "Never connected while Portside was running; known from Windows' records only"],
            ["First installed", d.FirstInstalled is { } ins ? Fmt.When(ins) + " (from Windows' records; Windows does not keep a list of every past connection)" : ""],
            ["Last seen by Portside", d.LastSeen > 0 ? Fmt.When(d.LastSeen) : ""],
            ["Connections recorded", d.Connections > 0 ? $"{d.Connections:N0}, {Fmt.Span(d.TotalMs)} in all" : ""],
        ];

        if (attached is not null)
        {
            facts.Add(["Connected since", Since(attached.Session)]);
            facts.Add(["Plugged into", Where(attached.Session)]);
            facts.Add(["Speed", attached.Session.Speed]);
            if (attached.Session.Locked) facts.Add(["PC state", "The PC was locked when it was connected"]);
            facts.AddRange(VolumeFacts(attached.Session));
        }

        var note = Kit.T("", 12.5, Kit.Dim, false, true);
        void Say(string text, bool problem = false) { note.Text = text; note.Foreground = problem ? Kit.Bad : Kit.Good; }

        var name = new TextBox { Width = 280, TextAlignment = TextAlignment.Left, Text = d.Label, Margin = new Thickness(0, 0, 8, 0), MaxLength = 80 };
        // Both Enter and the button save the label. Leaving the box without doing either keeps the
        // old name.
        void SaveLabel() { db.SetLabel(d.Id, name.Text); App.Touch(); }
        name.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) SaveLabel(); };
        var label = Kit.Inline(Kit.T("Your name for it", 12.5, Kit.Dim), new Border { Width = 10 }, name, Kit.Ghost("Save name", SaveLabel));

        void Mark(int status) { db.SetStatus(d.Id, status); App.Touch(); }
        var review = Kit.Inline(
            d.Status == Review.Known ? Kit.Ghost("Known ✓", () => { }) : Kit.Btn("Mark as known", () => Mark(Review.Known)),
            Kit.Ghost(d.Status == Review.Unknown ? "Unknown ✓" : "Mark as unknown", () => Mark(Review.Unknown)),
            Kit.Ghost("Needs review", () => Mark(Review.Needs)),
            Kit.Ghost("Show its history", () => Kit.OpenHistory?.Invoke(d.Id)));
        // Index 2 is the "Needs review" button, so this removal depends on the order of the
        // buttons above.
        if (d.Status == Review.Needs) review.Children.RemoveAt(2);    // it already needs review

        var alert = Kit.Check("Tell me when this device is disconnected");
        alert.IsChecked = d.AlertDisconnect;
        alert.Click += (_, _) => { db.SetAlertDisconnect(d.Id, alert.IsChecked == true); App.Touch(); };

        List<UIElement> body = [Kit.Facts(facts), label, review, alert];

        // Eject exists only for the devices Windows sees as removable storage, and needs the USB link, so it appears only
        // when this device is attached now. It says whether it worked; a refusal is never faked into a success.
        if (attached is not null && Kind.Split(d.Functions).Contains(Kind.Storage))
        {
            // The handler refers to its own button, so the variable has to exist before the button
            // is created.
            Button? eject = null;
            eject = Kit.Btn("Eject safely", async () =>
            {
                eject!.IsEnabled = false;
                Say("Asking Windows to eject it…");
                // Say marks its text as good or bad, so the colour is reset to neutral while the
                // request is still pending.
                note.Foreground = Kit.Dim;
                // The eject runs on a worker thread so the window keeps responding while Windows
                // decides. Execution then comes back to the UI thread for the result.
                var (ok, message) = await Task.Run(() => App.Watch.Eject(attached.InstanceId));
                Say(message, problem: !ok);
                // The button is enabled again whether or not the eject worked, so the user can try
                // again after a refusal.
                eject.IsEnabled = true;
            });
            body.Add(Kit.Inline(eject, note));
        }

        // What Windows remembers about this device, kept apart from what Portside recorded.
        var history = db.Imports(d.Id);
        // The table appears only when Windows has something recorded, so the empty text passed to
        // it does not show from here.
        if (history.Count > 0)
        {
            var table = new Table(("When", 1.2, false), ("Windows' record", 1.6, false), ("Where it comes from", 1.4, false));
            table.SetRows([.. history.Select(i => new[] { Fmt.When(i.Ts), ImportRow.Say(i.What) + (i.Detail != "" ? " (" + i.Detail + ")" : ""), i.Source })],
                (_, c) => c == 0 ? Kit.Fg : Kit.Dim, "Nothing to show yet.");
            body.Add(Kit.Stack(8, Kit.Caption("What Windows remembers about it"), table));
        }

        return Kit.Detail(d.Display, close, [.. body]);
    }
}
