namespace Mural.Core;

/// <summary>
/// A clock, behind an interface: the schedule is the only thing here that needs one,
/// and a test can move it without waiting.
///
/// DateTime, not DateTimeOffset, because the schedule works in the local clock.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Read as local time, the same clock Sun.Local returns, so schedule comparisons need no
    /// conversion.
    /// </summary>
    DateTime Now { get; }
}

/// <summary>
/// Capture and Restore are a pair: Restore takes back what Capture returned. Displays supplies the
/// Display values that Set and Current take.
/// </summary>
public interface IDesktop
{
    /// <summary>One entry per monitor, in the order Windows lists them.</summary>
    IReadOnlyList<Display> Displays();

    /// <summary>Put a picture up behind the desktop icons.</summary>
    void Set(Display display, string file);

    /// <summary>What the desktop is showing now — or null.</summary>
    string? Current(Display display);

    /// <summary>The wallpaper as the user had it.</summary>
    Original Capture();

    /// <summary>Put back what <see cref="Capture"/> found.</summary>
    void Restore(Original original);
}

/// <summary>
/// Why the wallpaper should stop moving.
///
/// These are Windows' judgements rather than a count of open windows, which would
/// be badly wrong: a browser open on a second monitor is not a reason to stop,
/// and a full-screen presentation is a reason to stop without a single window in
/// sight.
/// </summary>
public interface ISurroundings
{
    /// <summary>Some window is covering the whole screen — a game, a film, a
    /// presentation — where moving things behind it is a nuisance at best.</summary>
    bool FullScreen { get; }

    /// <summary>On battery, and not plugged in.</summary>
    bool OnBattery { get; }

    /// <summary>Remote Desktop is running.</summary>
    bool RemoteSession { get; }

    /// <summary>What the apps are using, reduced to the one question — light or dark.
    /// True means light.</summary>
    bool Light(string source);
}
