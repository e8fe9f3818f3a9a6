namespace Mural.Core;

/// <summary>
/// Sunrise and sunset, computed from a date and a place.
///
/// No internet: this is the solar-position algorithm (NOAA / Meeus),
/// good to about a minute, which is far finer than dawn and dusk need.
///
/// It returns UTC. Converting to the local clock is the caller's job,
/// because "the local clock" is the one thing only the caller knows —
/// and because doing it here would make this untestable without
/// hard-coding a time zone.
/// </summary>
public static class Sun
{
    /// <summary>
    /// Multiply degrees by this to get radians; divide radians by it to get degrees.
    /// </summary>
    private const double Rad = Math.PI / 180.0;

    /// <summary>
    /// Sunrise and sunset (UTC) for a date and a place, or null when
    /// the sun does not cross the horizon that day — the polar night
    /// and the midnight sun, which this simple model does not attempt.
    /// </summary>
    public static (DateTime Rise, DateTime Set)? Times(
        DateOnly date, double latitude, double longitude)
    {
        // The sun sits at the horizon twice: rising and again setting.
        // Work out where both are.
        var noon = Event(date, latitude, longitude, fraction: 0.5, 0);
        // The rise and set searches start a quarter of a day either side of solar noon.
        var frac = noon ?? 0.5;
        var dawn = Event(date, latitude, longitude, frac - 0.25, -1);
        var dusk = Event(date, latitude, longitude, frac + 0.25, +1);

        // Null whenever either crossing is missing, so callers never get half a pair.
        if (dawn is null || dusk is null) return null;

        // One more pass, starting from the first estimate.
        dawn = Event(date, latitude, longitude, dawn.Value, -1) ?? dawn;
        // The second pass recomputes the sun's position at the first estimate's time. If it finds
        // no crossing, the first estimate stands.
        dusk = Event(date, latitude, longitude, dusk.Value, +1) ?? dusk;

        // Event fractions can be below 0 or above 1, so AddDays may land on a neighbouring UTC
        // day. At longitude -105, noon is about (720 + 420) / 1440 = 0.79, so dusk comes out near
        // 1.04, past midnight UTC.
        var day = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        return (day.AddDays(dawn.Value), day.AddDays(dusk.Value));
    }

    /// <summary>Where in the day the sun is at its highest
    /// (<paramref name="which"/> 0), or crosses the horizon going up (-1)
    /// or going down (+1).</summary>
    private static double? Event(
        DateOnly date, double lat, double lon, double fraction, int which)
    {
        var day = date.ToDateTime(TimeOnly.MinValue);

        // jc holds Julian centuries since J2000.0, the unit the series below expect. ToOADate
        // counts days from 1899-12-30, and adding 2415018.5 turns that into a Julian date. For
        // 2000-01-01 at fraction 0.5: 36526 + 2415018.5 + 0.5 - 2451545.0 = 0.
        double jc = (day.ToOADate() + 2415018.5 + fraction - 2451545.0) / 36525.0;

        double l0 = Mod(280.46646 + jc * (36000.76983 + jc * 0.0003032), 360);
        double m = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);
        double e = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);

        double c = Math.Sin(m * Rad) * (1.914602 - jc * (0.004817 + 0.000014 * jc))
                 + Math.Sin(2 * m * Rad) * (0.019993 - 0.000101 * jc)
                 + Math.Sin(3 * m * Rad) * 0.000289;

        double omega = 125.04 - 1934.136 * jc;
        double lambda = l0 + c - 0.00569 - 0.00478 * Math.Sin(omega * Rad);
        double eps = 23.0 + (26.0 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60.0) / 60.0 + 0.00256 * Math.Cos(omega * Rad);

        double decl = Math.Asin(Math.Sin(eps * Rad) * Math.Sin(lambda * Rad)) / Rad;
        double tanE = Math.Tan(eps / 2 * Rad) * Math.Tan(eps / 2 * Rad);
        // Equation of time, in minutes. 229.18 is 4 minutes per degree times the degrees in a
        // radian.
        double eot = 229.18311805232932 * (tanE * Math.Sin(2 * l0 * Rad)
                    - 2 * e * Math.Sin(m * Rad)
                    + 4 * e * tanE * Math.Sin(m * Rad) * Math.Cos(2 * l0 * Rad)
                    - 0.5 * tanE * tanE * Math.Sin(4 * l0 * Rad)
                    - 1.25 * e * e * Math.Sin(2 * m * Rad));

        // Solar noon, as a fraction of the day, in UTC.
        double noon = (720 - 4 * lon - eot) / 1440.0;
        // Noon returns before the horizon test, so a which of 0 never yields null.
        if (which == 0) return noon;

        // -0.833°: where the sun's centre is when its top edge meets
        // the horizon — including the bending of light through air.
        double cosH = (Math.Cos(90.833 * Rad) / (Math.Cos(lat * Rad) * Math.Cos(decl * Rad)))
                    - Math.Tan(lat * Rad) * Math.Tan(decl * Rad);

        // Outside [-1, 1] there is no hour angle at which the sun reaches -0.833°, so it stays up,
        // or down, all day.
        if (cosH is < -1 or > 1) return null;   // no sunrise, or no sunset

        double hourAngle = Math.Acos(cosH) / Rad;
        // Hour angle becomes minutes at 4 per degree, then a fraction of the 1440-minute day: 90°
        // is 360 minutes, or 0.25. A which of -1 subtracts it for the rise, and +1 adds it for the
        // set.
        return noon + which * hourAngle * 4.0 / 1440.0;
    }

    /// <summary>
    /// The result lies in [0, n) even for negative a, unlike %. Mod(-30, 360) is 330.
    /// </summary>
    private static double Mod(double a, double n) => a - n * Math.Floor(a / n);

    /// <summary>The same sunrise and sunset, converted to this clock —
    /// which is what the schedule acts on.</summary>
    public static (DateTime Rise, DateTime Set)? Local(
        DateOnly date, double latitude, double longitude)
    {
        (DateTime Rise, DateTime Set)? best = null;

        // A local date's sunrise can fall on the UTC day before or after it. So the neighbouring
        // UTC dates are tried too, and a later match overwrites an earlier one.
        for (int offset = -1; offset <= 1; offset++)
        {
            var times = Times(date.AddDays(offset), latitude, longitude);
            if (times is null) continue;

            // Converts with the machine's current time zone, daylight saving included.
            var rise = times.Value.Rise.ToLocalTime();
            // Only the rise is checked against the date. The set kept with it may fall on the next
            // local date.
            if (DateOnly.FromDateTime(rise) != date) continue;

            best = (rise, times.Value.Set.ToLocalTime());
        }

        // Null when none of the three UTC dates has a sunrise on this local date, including polar
        // days.
        return best;
    }

    /// <summary>
    /// Place names the app knows without going online.
    ///
    /// Coordinates themselves always work; this is a convenience for anyone
    /// who doesn't remember where Boulder is. It is deliberately a fixed list
    /// rather than a city library — those are megabytes of data and a network
    /// call, and the two things this app refuses both.
    ///
    /// More can be added. The ones that matter are the ones people have actually
    /// asked for; the rest are already reachable as coordinates.
    /// </summary>
    public static readonly string[] Cities =
    [
        // Name|Latitude|Longitude
        "Abu Dhabi|24.47|54.37", "Accra|5.56|-0.20", "Addis Ababa|9.03|38.74",
        "Adelaide|-34.93|138.60", "Ahmedabad|23.03|72.58", "Algiers|36.75|3.06",
        "Amman|31.95|35.93", "Amsterdam|52.37|4.90", "Anchorage|61.22|-149.90",
        "Ankara|39.93|32.86", "Athens|37.98|23.73", "Atlanta|33.75|-84.39",
        "Auckland|-36.85|174.76", "Austin|30.27|-97.74", "Baghdad|33.31|44.37",
        "Baku|40.41|49.87", "Bangkok|13.76|100.50", "Barcelona|41.39|2.17",
        "Beijing|39.90|116.41", "Beirut|33.89|35.50", "Belgrade|44.79|20.45",
        "Bengaluru|12.97|77.59", "Berlin|52.52|13.40", "Bhopal|23.26|77.41",
        "Birmingham|52.49|-1.89", "Bogota|4.71|-74.07", "Boston|42.36|-71.06",
        "Brasilia|-15.79|-47.88", "Brisbane|-27.47|153.03", "Brussels|50.85|4.35",
        "Bucharest|44.43|26.10", "Budapest|47.50|19.04", "Buenos Aires|-34.60|-58.38",
        "Cairo|30.04|31.24", "Calgary|51.05|-114.07", "Cape Town|-33.92|18.42",
        "Caracas|10.48|-66.90", "Casablanca|33.57|-7.59", "Chandigarh|30.73|76.78",
        "Chennai|13.08|80.27", "Chicago|41.88|-87.63", "Colombo|6.93|79.86",
        "Copenhagen|55.68|12.57", "Dallas|32.78|-96.80", "Dar es Salaam|-6.79|39.21",
        "Delhi|28.61|77.21", "Denver|39.74|-104.99", "Detroit|42.33|-83.05",
        "Dhaka|23.81|90.41", "Doha|25.29|51.53", "Dubai|25.20|55.27",
        "Dublin|53.35|-6.26", "Edinburgh|55.95|-3.19", "Frankfurt|50.11|8.68",
        "Geneva|46.20|6.14", "Glasgow|55.86|-4.25", "Guangzhou|23.13|113.26",
        "Hamburg|53.55|9.99", "Hanoi|21.03|105.85", "Harare|-17.83|31.05",
        "Havana|23.11|-82.37", "Helsinki|60.17|24.94", "Ho Chi Minh City|10.82|106.63",
        "Hong Kong|22.32|114.17", "Honolulu|21.31|-157.86", "Houston|29.76|-95.37",
        "Hyderabad|17.39|78.49", "Indore|22.72|75.86", "Islamabad|33.68|73.05",
        "Istanbul|41.01|28.98", "Jaipur|26.91|75.79", "Jakarta|-6.21|106.85",
        "Jeddah|21.49|39.19", "Jerusalem|31.77|35.21", "Johannesburg|-26.20|28.05",
        "Kabul|34.56|69.21", "Kampala|0.35|32.58", "Kanpur|26.45|80.33",
        "Karachi|24.86|67.01", "Kathmandu|27.72|85.32", "Kochi|9.93|76.27",
        "Kolkata|22.57|88.36", "Kuala Lumpur|3.14|101.69", "Kuwait City|29.38|47.98",
        "Kyiv|50.45|30.52", "Lagos|6.52|3.38", "Lahore|31.55|74.34",
        "Las Vegas|36.17|-115.14", "Lima|-12.05|-77.04", "Lisbon|38.72|-9.14",
        "London|51.51|-0.13", "Los Angeles|34.05|-118.24", "Lucknow|26.85|80.95",
        "Madrid|40.42|-3.70", "Manchester|53.48|-2.24", "Manila|14.60|120.98",
        "Melbourne|-37.81|144.96", "Mexico City|19.43|-99.13", "Miami|25.76|-80.19",
        "Milan|45.46|9.19", "Minneapolis|44.98|-93.27", "Montreal|45.50|-73.57",
        "Moscow|55.76|37.62", "Mumbai|19.08|72.88", "Munich|48.14|11.58",
        "Muscat|23.59|58.41", "Nagpur|21.15|79.09", "Nairobi|-1.29|36.82",
        "New York|40.71|-74.01", "Osaka|34.69|135.50", "Oslo|59.91|10.75",
        "Ottawa|45.42|-75.70", "Paris|48.86|2.35", "Patna|25.59|85.14",
        "Perth|-31.95|115.86", "Philadelphia|39.95|-75.17", "Phoenix|33.45|-112.07",
        "Prague|50.08|14.44", "Pune|18.52|73.86", "Reykjavik|64.15|-21.94",
        "Rio de Janeiro|-22.91|-43.17", "Riyadh|24.71|46.68", "Rome|41.90|12.50",
        "Saint Petersburg|59.93|30.34", "San Diego|32.72|-117.16",
        "San Francisco|37.77|-122.42", "Santiago|-33.45|-70.67", "Sao Paulo|-23.55|-46.63",
        "Seattle|47.61|-122.33", "Seoul|37.57|126.98", "Shanghai|31.23|121.47",
        "Shenzhen|22.54|114.06", "Singapore|1.35|103.82", "Sofia|42.70|23.32",
        "Stockholm|59.33|18.07", "Surat|21.17|72.83", "Sydney|-33.87|151.21",
        "Taipei|25.03|121.57", "Tashkent|41.30|69.24", "Tehran|35.69|51.39",
        "Tel Aviv|32.09|34.78", "Tokyo|35.68|139.69", "Toronto|43.65|-79.38",
        "Tunis|36.81|10.18", "Vancouver|49.28|-123.12", "Vienna|48.21|16.37",
        "Warsaw|52.23|21.01", "Washington|38.91|-77.04", "Wellington|-41.29|174.78",
        "Zurich|47.38|8.54",
    ];

    /// <summary>
    /// What was typed, as a place — or null if it isn't one and can't be made to look like one.
    ///
    /// Two things are accepted: decimal coordinates, latitude first;
    /// and a name from <see cref="Cities"/>.
    ///
    /// Exact matches win over prefixes, which is why the list is scanned twice.
    /// </summary>
    public static (string Label, double Latitude, double Longitude)? Place(string typed)
    {
        typed = typed.Trim();
        // Blank or whitespace-only input gives null.
        if (typed == "") return null;

        // Two numbers, means coordinates.
        var parts = typed.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Invariant culture makes '.' the decimal point whatever the user's locale. A comma is
        // always a separator here, never a decimal point.
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        // Both parts must parse, and must fall within latitude and longitude range. "New York"
        // also splits into two parts, fails to parse and falls through to the city search, as do
        // out-of-range numbers.
        if (parts.Length == 2
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out double a)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out double b)
            && a is >= -90 and <= 90 && b is >= -180 and <= 180)
        {
            // The label comes from the numbers, not from how they were typed —
            // "34.05 -118.24" and "34.05, -118.24" should read the same.
            return (a.ToString("0.##", inv) + ", " + b.ToString("0.##", inv), a, b);
        }

        // Otherwise a name. Exact first, so prefixes don't steal it.
        foreach (bool exact in new[] { true, false })
            foreach (var row in Cities)
            {
                // Rows are Name|Latitude|Longitude with '.' decimals, hence the invariant parsing.
                var f = row.Split('|');
                // Within each pass, the first match in list order wins. The list is alphabetical,
                // so "San" gives San Diego.
                if (exact ? f[0].Equals(typed, StringComparison.OrdinalIgnoreCase)
                          : f[0].StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    return (f[0], double.Parse(f[1], inv), double.Parse(f[2], inv));
            }

        return null;
    }
}
