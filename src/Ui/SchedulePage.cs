/*
 * Builds the schedule settings page from App.Data.Settings each time it is shown, in four titled
 * sections: when to change, order, which collection, and when to hold off. Every control writes
 * back through Opt.Save with a lambda that changes one settings field; some calls pass apply:
 * false and others do not. Which sub-controls appear depends on the trigger, order and source
 * saved at build time. The whole content is replaced on each call rather than updated in place.
 */
using System.Windows;
using System.Windows.Controls;

namespace Mural.Ui;

/// <summary>When the picture changes, and which collection it comes from.</summary>
public sealed class SchedulePage : PageBase
{
    /// <summary>
    /// Choices offered for the timer, in minutes, from one minute up to a week (10080). A saved
    /// interval not in this list falls back to the sixth entry, 30 minutes.
    /// </summary>
    private static readonly int[] Intervals = { 1, 2, 5, 10, 15, 30, 60, 120, 180, 360, 720, 1440, 2880, 10080 };

    public override string Title => "Schedule";

    public override void Shown()
    {
        // When App.MayRun is false the page is cleared and no settings are read.
        if (!App.MayRun) { Content = null; return; }
        if (Opt.Typing(this)) return;
        var s = App.Data.Settings;

        // ---- When
        string[] triggers = { "timer", "daily", "manual" };
        // An unrecognised Trigger string gives IndexOf -1, which is clamped to 0, so the page then
        // shows the timer controls.
        int tr = Math.Max(0, Array.IndexOf(triggers, s.Trigger));
        var when = Kit.Stack(12, Kit.Pills(new[] { ("On a timer", 0), ("Once a day", 1), ("Only when I ask", 2) }, tr,
            v => Opt.Save(c => c.Trigger = triggers[v])));

        if (tr == 0)
        {
            int iv = Array.IndexOf(Intervals, s.IntervalMinutes);
            when.Children.Add(Gap(Kit.Row(10, Kit.T("Change every", size: 13),
                Opt.Choice(140, Intervals.Select(Core.Text.Span).ToList(), iv < 0 ? 5 : iv, i => Opt.Save(c => c.IntervalMinutes = Intervals[i])))));
            // The stagger option appears with more than one display. It also stays visible while
            // Stagger is already on, so it can still be turned off after displays are removed.
            if (App.Snap.Displays.Count > 1 || s.Stagger)
            {
                when.Children.Add(Gap(Opt.Check("Stagger the displays, so they change in turn instead of together (with a different picture on each)",
                    s.Stagger, on => Opt.Save(c => c.Stagger = on))));
            }
        }
        else if (tr == 1)
        {
            // Text that TryTime rejects is silently ignored. An accepted time is stored as
            // two-digit hours and minutes, so 7 hours and 5 minutes becomes "07:05".
            var time = Opt.Field(s.DailyAt, 80, text =>
            {
                if (Core.Text.TryTime(text, out var t)) Opt.Save(c => c.DailyAt = $"{t.Hours:00}:{t.Minutes:00}");
            });
            when.Children.Add(Gap(Kit.Row(10, Kit.T("Change at", size: 13), time,
                Kit.T("each day (24-hour clock). If the PC is off then, it changes when it is next on.", size: 12, colour: Kit.Faint))));
        }

        when.Children.Add(Gap(Opt.Check("Also change when I sign in", s.AtSignIn, on => Opt.Save(c => c.AtSignIn = on, apply: false))));
        when.Children.Add(Gap(Opt.Check("Also change when I unlock the PC", s.AtUnlock, on => Opt.Save(c => c.AtUnlock = on, apply: false))));

        // ---- Order
        int[] weights = { 1, 2, 3, 5 };
        // Any Order value other than "sequential" is treated as shuffle, both for the selected
        // pill and for the note below it.
        var order = Kit.Stack(12,
            Kit.Pills(new[] { ("Shuffle", 0), ("In order", 1) }, s.Order == "sequential" ? 1 : 0,
                v => Opt.Save(c => c.Order = v == 1 ? "sequential" : "shuffle", apply: false)),
            Ux.Note(s.Order == "sequential"
                ? "Pictures are shown in order of folder and name, then round again."
                : "Every picture is shown once before any comes round again. Pictures added part-way through join the current round."));
        if (s.Order != "sequential")
        {
            // The four labels run parallel to weights {1, 2, 3, 5}. A saved FavouriteWeight
            // outside that set shows as the first label, "as often as the rest", until a choice is
            // made.
            order.Children.Add(Gap(Kit.Row(10, Kit.T("Favourites come up", size: 13),
                Opt.Choice(190, new[] { "as often as the rest", "twice as often", "three times as often", "five times as often" },
                    Math.Max(0, Array.IndexOf(weights, s.FavouriteWeight)), i => Opt.Save(c => c.FavouriteWeight = weights[i], apply: false)))));
        }

        // ---- Which collection
        string[] sources = { "fixed", "timeofday", "theme" };
        // As with the trigger, an unrecognised Source falls back to index 0, "One collection".
        int sr = Math.Max(0, Array.IndexOf(sources, s.Source));
        var col = Kit.Stack(12, Kit.Pills(new[] { ("One collection", 0), ("By time of day", 1), ("Follow Windows light and dark", 2) }, sr,
            v => Opt.Save(c => c.Source = sources[v])));
        if (sr == 0)
        {
            col.Children.Add(Gap(Kit.Row(10, Kit.T("Show", size: 13), Opt.Collections(240, s.Collection,
                id => App.Do(e => e.UseCollection(id)), "All pictures"))));
        }
        else if (sr == 1)
        {
            string[] names = { "Morning", "Day", "Evening", "Night" };
            // Slot start times are computed for today's date. They are displayed only when UseSun
            // is on; otherwise editable fields show the saved SlotTimes.
            var starts = App.Engine.SlotStarts(DateOnly.FromDateTime(App.Clock.Now));
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied because every callback would otherwise capture the
                // same i, which is 4 once the loop ends, and index past the arrays.
                int slot = i;
                UIElement times = s.UseSun
                    ? Kit.T($"{starts[i].Hours:00}:{starts[i].Minutes:00} today", size: 13, colour: Kit.Dim)
                    : Opt.Field(s.SlotTimes[i], 70, text =>
                    {
                        if (Core.Text.TryTime(text, out var t)) Opt.Save(c => c.SlotTimes[slot] = $"{t.Hours:00}:{t.Minutes:00}");
                    });
                var word = Kit.T(names[i] + " from", size: 13);
                word.Width = 110;
                // times is declared as UIElement, which has no Width, so the width is set only
                // after the FrameworkElement check.
                if (times is FrameworkElement fe) fe.Width = 100;
                col.Children.Add(Gap(Kit.Row(10, word, times,
                    Opt.Collections(240, s.SlotCollections[i], id => Opt.Save(c => c.SlotCollections[slot] = id), "The usual collection"))));
            }
            col.Children.Add(Gap(Kit.Row(10, Kit.T("The usual collection is", size: 13, colour: Kit.Dim),
                Opt.Collections(240, s.Collection, id => Opt.Save(c => c.Collection = id), "All pictures"))));
            col.Children.Add(Gap(Opt.Check("Follow sunrise and sunset instead of fixed times", s.UseSun,
                on => Opt.Save(c => c.UseSun = on))));
            if (s.UseSun)
            {
                var cityBox = Opt.Field(s.City, 220, text =>
                {
                    // A place Sun.Place recognises saves its label and coordinates together.
                    // Unrecognised text is saved as typed with apply: false, and the stored
                    // latitude and longitude are left unchanged.
                    var place = Core.Sun.Place(text);
                    if (place != null) Opt.Save(c => { c.City = place.Value.Label; c.Latitude = place.Value.Latitude; c.Longitude = place.Value.Longitude; });
                    else Opt.Save(c => c.City = text.Trim(), apply: false);
                });
                string info;
                // Three cases: no place yet; a place outside the built-in list; or today's sunrise
                // and sunset at the saved coordinates. A null result from Sun.Local means the sun
                // neither rises nor sets there today.
                if (s.City == "") info = "Type a large city, or a latitude and longitude such as 28.61, 77.21.";
                else if (Core.Sun.Place(s.City) == null) info = "That place is not in the built-in list. Type its latitude and longitude instead, such as 28.61, 77.21.";
                else
                {
                    var today = Core.Sun.Local(DateOnly.FromDateTime(App.Clock.Now), s.Latitude, s.Longitude);
                    info = today == null
                        ? "The sun does not rise or set there today, so the fixed times are used."
                        : $"Today the sun rises at {today.Value.Rise:HH:mm} and sets at {today.Value.Set:HH:mm} there, by this PC's clock.";
                }
                col.Children.Add(Gap(Kit.Row(10, Kit.T("Where", size: 13), cityBox)));
                col.Children.Add(Gap(Ux.Note(info + " Morning starts at sunrise, day two hours later, evening an hour before sunset and night an hour after it. This is worked out on your PC from the place you type; nothing is looked up online and your location is never read.")));
            }
        }
        else
        {
            // Both labels get the same width so their collection selectors line up in a column.
            col.Children.Add(Gap(Kit.Row(10, Wide(Kit.T("When Windows is light", size: 13), 170),
                Opt.Collections(240, s.LightCollection, id => Opt.Save(c => c.LightCollection = id), "The usual collection"))));
            col.Children.Add(Gap(Kit.Row(10, Wide(Kit.T("When Windows is dark", size: 13), 170),
                Opt.Collections(240, s.DarkCollection, id => Opt.Save(c => c.DarkCollection = id), "The usual collection"))));
            col.Children.Add(Gap(Kit.Row(10, Kit.T("Go by", size: 13),
                Kit.Pills(new[] { ("Windows mode (taskbar and Start)", 0), ("App mode", 1) }, s.ThemeSource == "apps" ? 1 : 0,
                    v => Opt.Save(c => c.ThemeSource = v == 1 ? "apps" : "system")))));
        }

        // ---- Holdings
        var hold = Kit.Stack(9,
            Opt.Check("While a full-screen app, game or presentation is in front", s.HoldFullScreen, on => Opt.Save(c => c.HoldFullScreen = on, apply: false)),
            Opt.Check("While the PC is on battery", s.HoldBattery, on => Opt.Save(c => c.HoldBattery = on, apply: false)),
            Opt.Check("In a Remote Desktop session", s.HoldRemote, on => Opt.Save(c => c.HoldRemote = on, apply: false)),
            Ux.Note("A change that comes due while Mural is holding off happens once when the reason has passed. \"Next picture\" always works, because you asked."));

        Content = Kit.Stack(14,
            Kit.Titled("When to change", when),
            Kit.Titled("Order", order),
            Kit.Titled("Which collection", col),
            Kit.Titled("Hold off", hold));
    }

    /// <summary>
    /// Overwrites any existing margin with a 12-unit top gap. It returns the same element so it can
    /// be used inline inside Kit.Row and Kit.Stack calls.
    /// </summary>
    private static T Gap<T>(T e) where T : FrameworkElement { e.Margin = new Thickness(0, 12, 0, 0); return e; }
    /// <summary>
    /// Sets a fixed width and returns the element, so labels can be sized inline.
    /// </summary>
    private static T Wide<T>(T e, double w) where T : FrameworkElement { e.Width = w; return e; }
}
