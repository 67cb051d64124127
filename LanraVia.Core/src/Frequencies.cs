namespace LanraVia.Core;

public static class Frequencies
{
    public static string ToText(this Frequency frequency) => frequency switch
    {
        Frequency.Weekly => "weekly",
        Frequency.Quarterly => "quarterly",
        Frequency.Yearly => "yearly",
        _ => "monthly",
    };

    /// <summary>
    /// Unknown text throws FormatException instead of falling back to a default frequency.
    /// </summary>
    public static Frequency Parse(string text) => text switch
    {
        "weekly" => Frequency.Weekly,
        "monthly" => Frequency.Monthly,
        "quarterly" => Frequency.Quarterly,
        "yearly" => Frequency.Yearly,
        _ => throw new FormatException("Frequenza sconosciuta: " + text),
    };

    /// <summary>The date <paramref name="count"/> periods after <paramref name="start"/>; month ends are clamped.</summary>
    public static DateTime Add(Frequency frequency, DateTime start, int count) => frequency switch
    {
        Frequency.Weekly => start.AddDays(7 * count),
        Frequency.Quarterly => start.AddMonths(3 * count),
        Frequency.Yearly => start.AddYears(count),
        _ => start.AddMonths(count),
    };
}
