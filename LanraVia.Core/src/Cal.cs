namespace LanraVia.Core;

using System.Globalization;

/// <summary>
/// Calendar and time rules: fixing a date to a time of day, month and year
/// ranges, days and months between dates, shifting by days, and conversion
/// between local wall time and UTC.
/// </summary>
public static class Cal
{
    /// <summary>
    /// One day inside the DateTime range at each end, so shifting by a local time zone offset
    /// cannot leave the range.
    /// </summary>
    public static readonly DateTime DistantPast = new(1, 1, 2);
    public static readonly DateTime DistantFuture = new(9999, 12, 30);

    /// <summary>The current local time, without a time zone kind.</summary>
    public static DateTime Now => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);

    // --- fixing dates ---

    public static DateTime Midday(DateTime date) => new(date.Year, date.Month, date.Day, 12, 0, 0);
    public static DateTime StartOfDay(DateTime date) => new(date.Year, date.Month, date.Day);
    public static DateTime EndOfDay(DateTime date) => StartOfDay(date).AddDays(1).AddTicks(-1);
    public static DateTime StartOfMonth(DateTime date) => new(date.Year, date.Month, 1);

    public static DateInterval MonthInterval(DateTime date)
    {
        var start = StartOfMonth(date);
        // The end is the first day of the next month; any day in March gives 1 March to 1 April.
        return new DateInterval(start, start.AddMonths(1));
    }

    public static DateInterval YearInterval(DateTime date)
    {
        var start = new DateTime(date.Year, 1, 1);
        // The end is 1 January of the following year.
        return new DateInterval(start, start.AddYears(1));
    }

    public static int DaysInMonth(DateTime date) => DateTime.DaysInMonth(date.Year, date.Month);

    // --- days and months between dates ---

    /// <summary>Day number for calendar-day arithmetic (0001-01-01 = 0).</summary>
    public static int DayNumber(DateTime date) => (int)(StartOfDay(date).Ticks / TimeSpan.TicksPerDay);

    /// <summary>Whole calendar months from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static int MonthsBetween(DateTime from, DateTime to)
        => (to.Year - from.Year) * 12 + to.Month - from.Month - (to.Day < from.Day ? 1 : 0);

    /// <summary>Truncated difference in days between <paramref name="from"/> and <paramref name="to"/>.</summary>
    public static int DaysBetween(DateTime from, DateTime to) => (int)Math.Truncate((to - from).TotalDays);

    // --- shifting ---

    /// <summary>Adds days, returning DistantFuture / DistantPast when the result leaves the DateTime range.</summary>
    public static DateTime AddDaysSafe(DateTime date, int days)
    {
        // AddDays throws when the result falls outside the DateTime range; a zero shift never
        // throws.
        try
        {
            return date.AddDays(days);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The sign of the shift tells which end was overrun.
            return days > 0 ? DistantFuture : DistantPast;
        }
    }

    public static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    public static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    // --- time line: local <-> UTC ---

    /// <summary>Turns a local wall time into its UTC instant; a wall time inside a daylight-saving gap is moved one hour on.</summary>
    public static DateTime ToUtc(DateTime local)
    {
        if (local.Kind == DateTimeKind.Utc)
        {
            return local;
        }
        try
        {
            // Forcing Unspecified makes both Local and Unspecified values read as wall time in the
            // local zone.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }
        catch (ArgumentException)
        {
            // A wall time inside a daylight-saving gap throws ArgumentException; one hour later
            // clears a one-hour gap, so 02:30 on a 02:00→03:00 night becomes 03:30.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.AddHours(1), DateTimeKind.Unspecified), TimeZoneInfo.Local);
        }
    }

    /// <summary>Turns a UTC instant back into a local wall time.</summary>
    public static DateTime FromUtc(DateTime utc)
        => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local), DateTimeKind.Unspecified);

    /// <summary>Renders the local wall time as an ISO 8601 UTC instant with second precision.</summary>
    public static string ToIso(DateTime local)
        => ToUtc(local).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Parses an ISO 8601 timestamp into local wall time. A text without an explicit offset is taken as UTC.</summary>
    public static DateTime? FromIso(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // A text that does not parse gives null rather than throwing; "12:00+02:00" is read as
        // 10:00 UTC before it is turned into local time.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? FromUtc(d.UtcDateTime)
            : null;
    }

    /// <summary>
    /// Seconds are rounded to the nearest tick (100 ns); 1.5 gives 15,000,000 ticks.
    /// </summary>
    public static DateTime FromUnixSeconds(double seconds)
        => FromUtc(DateTime.UnixEpoch.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond)));

    /// <summary>
    /// This goes through ToUtc, so a wall time in a daylight-saving gap gets the same one-hour
    /// shift.
    /// </summary>
    public static double ToUnixSeconds(DateTime local)
        => (ToUtc(local) - DateTime.UnixEpoch).TotalSeconds;
}
