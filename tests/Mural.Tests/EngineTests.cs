/*
 * Drives the engine against a simulated two-display desktop, a fake clock fixed at noon and fake
 * surroundings. Settings and past showings live in the shared test database. Each test builds the
 * engine once through Start, then edits settings with Db.Change and queries the engine again
 * without rebuilding it. The assertions therefore also show that the engine reads the changed
 * settings on its next call. Past showings are planted under a "shown:" key per display before
 * Start runs.
 */
using Mural.Core;

namespace Mural.Tests;

/// <summary>The engine on a made-up desktop, clock and surroundings; nothing here decodes a picture.</summary>
public class EngineTests : Data
{
    /// <summary>
    /// Two 1920×1080 displays named A and B, each entry giving name, x, y, width and height, so B
    /// begins at x = 1920 where A ends.
    /// </summary>
    readonly SimDesktop _desktop = SimDesktop.Parse("A,0,0,1920,1080;B,1920,0,1920,1080");
    readonly FakeSurroundings _around = new();
    readonly FakeClock _clock = new(new DateTime(2026, 6, 1, 12, 0, 0));

    /// <summary>
    /// Settings are edited before the engine is built so it starts from them; Apply and then
    /// LayoutChanged run before any test reads it.
    /// </summary>
    Engine Start(Action<Settings> edit = null)
    {
        if (edit != null) Db.Change(edit);
        var engine = new Engine(Db, _desktop, _around, _clock);
        engine.Apply();
        engine.LayoutChanged();
        return engine;
    }

    /// <summary>What an earlier run left: a picture on the display since that time.</summary>
    void ShownSince(string key, DateTime at)
        => Db.Put("shown:" + key, new Shown { PicId = 1, Path = @"C:\pictures\a.jpg", At = new DateTimeOffset(at).ToUnixTimeSeconds() });

    [Fact]
    public void ActiveCollection_follows_the_source()
    {
        // Before Source is changed the engine returns Collection directly, and the slot and light
        // collections are ignored.
        var engine = Start(s => { s.Collection = 9; s.SlotCollections = [0, 5, 6, 7]; s.LightCollection = 3; });
        Assert.Equal(9, engine.ActiveCollection(_clock.Now));

        Db.Change(s => s.Source = "timeofday");
        Assert.Equal(9, engine.ActiveCollection(new DateTime(2026, 6, 1, 8, 0, 0)));   // morning's 0: the usual one
        // With the fixed starts 6:00, 10:00, 17:00 and 21:00, 10:00 opens slot 1, so a start time
        // belongs to the slot it begins and entry 5 is picked.
        Assert.Equal(5, engine.ActiveCollection(new DateTime(2026, 6, 1, 10, 0, 0)));
        Assert.Equal(7, engine.ActiveCollection(new DateTime(2026, 6, 1, 3, 0, 0)));    // before morning: last night's

        Db.Change(s => s.Source = "theme");
        // The fake surroundings report light at first, so the light collection 3 is chosen.
        Assert.Equal(3, engine.ActiveCollection(_clock.Now));
        _around.IsLight = false;
        Assert.Equal(9, engine.ActiveCollection(_clock.Now));                           // dark's 0: the usual one
    }

    [Fact]
    public void SlotStarts_follow_the_sun_and_fall_back_to_the_fixed_times()
    {
        var day = new DateOnly(2026, 6, 1);
        // Sun times come from Sun.Local for the same place and day, giving starts at sunrise, two
        // hours after it, an hour before sunset and an hour after it, each measured from midnight.
        var engine = Start(s => { s.UseSun = true; s.Latitude = 51.51; s.Longitude = -0.13; });
        var sun = Sun.Local(day, 51.51, -0.13)!.Value;
        var midnight = day.ToDateTime(TimeOnly.MinValue);
        Assert.Equal([sun.Rise - midnight, sun.Rise.AddHours(2) - midnight, sun.Set.AddHours(-1) - midnight, sun.Set.AddHours(1) - midnight],
            engine.SlotStarts(day));

        // At latitude 80 on this day there is no rise or set, so SlotStarts falls back to 6:00,
        // 10:00, 17:00 and 21:00.
        Db.Change(s => s.Latitude = 80);   // midnight sun
        Assert.Equal([TimeSpan.FromHours(6), TimeSpan.FromHours(10), TimeSpan.FromHours(17), TimeSpan.FromHours(21)], engine.SlotStarts(day));
    }

    [Fact]
    public void NextDue_by_trigger()
    {
        // A was shown 10 minutes ago and B 20; with a 30-minute interval B is due at now − 20 + 30
        // = now + 10.
        ShownSince("A", _clock.Now.AddMinutes(-10));
        ShownSince("B", _clock.Now.AddMinutes(-20));
        var engine = Start(s => s.IntervalMinutes = 30);
        Assert.Equal(_clock.Now.AddMinutes(10), engine.NextDue);           // B's, the earlier

        Db.Change(s => s.Stagger = true);
        Assert.Equal(_clock.Now.AddMinutes(5), engine.NextDue);            // interval / 2 after A's

        Db.Change(s => { s.Trigger = "daily"; s.DailyAt = "18:30"; });
        Assert.Equal(_clock.Now.Date.AddHours(18.5), engine.NextDue);
        Db.Change(s => s.DailyAt = "11:55");                               // passed while the PC was off
        // 11:55 is already past on the noon clock, so the daily change is set one minute out
        // rather than for the next day.
        Assert.Equal(_clock.Now.AddMinutes(1), engine.NextDue);

        Db.Change(s => s.Trigger = "manual");
        Assert.Null(engine.NextDue);

        Db.Change(s => { s.Trigger = "timer"; s.Paused = true; });
        // A pause clears NextDue on the timer just as the manual trigger does.
        Assert.Null(engine.NextDue);
    }

    [Fact]
    public void Status_names_each_hold()
    {
        ShownSince("A", _clock.Now);
        ShownSince("B", _clock.Now);
        var engine = Start(s => { s.HoldBattery = true; s.HoldRemote = true; });
        Assert.StartsWith("Nothing to show", engine.Status());   // an empty library

        _around.RemoteSession = true;
        Assert.Equal("Holding while this is a Remote Desktop session", engine.Status());
        // While a hold is in force, NextDue is one minute from now.
        Assert.Equal(_clock.Now.AddMinutes(1), engine.NextDue);
        _around.OnBattery = true;
        Assert.Equal("Holding while the PC is on battery", engine.Status());
        // HoldFullScreen was never turned on, yet it holds, so it is on by default; with all three
        // conditions true, full screen is reported over battery, and battery over remote.
        _around.FullScreen = true;
        Assert.Equal("Holding while a full-screen app is in front", engine.Status());

        Db.Change(s => { s.HoldFullScreen = false; s.HoldBattery = false; s.HoldRemote = false; });
        // Turning the holds off stops holding even though the fake conditions are still true.
        Assert.DoesNotContain("Holding", engine.Status());
    }

    [Fact]
    public void Command_answers_status_and_refuses_what_it_does_not_know()
    {
        var engine = Start();
        Assert.Equal(engine.Status(), engine.Command(["status"]));
        Assert.StartsWith("error:", engine.Command(["shuffle"]));
        Assert.StartsWith("error:", engine.Command(["Status"]));   // matched exactly, as App's licence gate does
        // A known command with an extra argument is refused too.
        Assert.StartsWith("error:", engine.Command(["next", "3"]));
        Assert.StartsWith("error:", engine.Command(["collection", "Holidays"]));
        // The pause command stores Paused in settings, the same flag that makes NextDue null in
        // the trigger test.
        Assert.Equal("ok: paused", engine.Command(["pause"]));
        Assert.True(Db.Settings.Paused);
    }

    [Fact]
    public void RestoreOriginal_with_none_changes_nothing()
    {
        var engine = Start();
        // With no earlier desktop recorded, RestoreOriginal returns null and leaves the desktop's
        // Restored unset.
        Assert.Null(engine.RestoreOriginal());
        Assert.Null(_desktop.Restored);
        Assert.False(engine.HasOriginal);
    }
}
