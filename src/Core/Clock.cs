namespace Mural.Core;

/// <summary>
/// The real clock, with an accelerated one for trying a presentation without an evening.
/// </summary>
public sealed class RealClock : IClock
{
    private readonly DateTime _start = DateTime.Now;
    private readonly long _ticks = Environment.TickCount64;

    /// <summary>How many times faster than wall time; 1 runs normally.</summary>
    public double Scale { get; }

    public RealClock(double scale = 1)
    {
        // A zero or negative scale falls back to normal speed, since it would freeze time or run
        // it backwards.
        Scale = scale <= 0 ? 1 : scale;
    }

    public DateTime Now
        => Scale == 1
            ? DateTime.Now
            : _start.AddMilliseconds((Environment.TickCount64 - _ticks) * Scale);
}

/// <summary>The fixed clock for the tests.</summary>
public sealed class FakeClock : IClock
{
    public DateTime Now { get; set; }

    public FakeClock(DateTime start) => Now = start;

    public void Advance(TimeSpan by) => Now += by;
}
