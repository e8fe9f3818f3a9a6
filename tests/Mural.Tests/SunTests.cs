/*
 * Checks sunrise and sunset times, the null result where the sun does not set, and how typed text
 * becomes a place label with latitude and longitude.
 */
using Mural.Core;

namespace Mural.Tests;

public class SunTests
{
    [Fact]
    public void Times_match_a_known_sunrise_and_sunset()
    {
        // London, midsummer 2024: sunrise 04:43 BST, sunset 21:21 BST.
        var (rise, set) = Sun.Times(new DateOnly(2024, 6, 21), 51.51, -0.13)!.Value;
        // The accepted times are an hour behind the clock times in the comment, so Times returns
        // UTC, allowed three minutes either side.
        Assert.InRange(rise, new DateTime(2024, 6, 21, 3, 40, 0), new DateTime(2024, 6, 21, 3, 46, 0));
        Assert.InRange(set, new DateTime(2024, 6, 21, 20, 18, 0), new DateTime(2024, 6, 21, 20, 24, 0));
    }

    [Fact]
    public void No_times_under_the_midnight_sun() => Assert.Null(Sun.Times(new DateOnly(2024, 6, 21), 80, 15));

    [Fact]
    public void Place_reads_coordinates_and_city_names()
    {
        // Coordinates are trimmed and labelled as typed, while a city name matches ignoring case
        // and returns its stored label.
        Assert.Equal(("34.05, -118.24", 34.05, -118.24), Sun.Place(" 34.05, -118.24 "));
        Assert.Equal(("Paris", 48.86, 2.35), Sun.Place("paris"));
        // A name prefix is enough to match a city.
        Assert.Equal("San Diego", Sun.Place("San")?.Label);
        Assert.Null(Sun.Place("  "));
        Assert.Null(Sun.Place("Atlantis"));
        // A latitude of 91 is out of range, so the place is rejected.
        Assert.Null(Sun.Place("91, 0"));
    }
}
