/*
 * Converts FilterPeriod values to and from their camel-case tokens and lists the five periods in a
 * fixed order; both directions fall back to All, so the listed values round-trip.
 */
namespace LanraVia.Core;

/// <summary>Predefined transaction-list date windows. Serialised with this camel-case token set.</summary>
public static class FilterPeriods
{
    public static readonly IReadOnlyList<FilterPeriod> All =
        [FilterPeriod.All, FilterPeriod.ThisMonth, FilterPeriod.ThisYear, FilterPeriod.Last12Months, FilterPeriod.Custom];

    public static string ToText(this FilterPeriod period) => period switch
    {
        FilterPeriod.ThisMonth => "thisMonth",
        FilterPeriod.ThisYear => "thisYear",
        FilterPeriod.Last12Months => "last12Months",
        FilterPeriod.Custom => "custom",
        _ => "all",
    };

    /// <summary>
    /// Matching is exact and case-sensitive: null, empty, "ThisMonth" or any unknown token yields
    /// All.
    /// </summary>
    public static FilterPeriod Parse(string? text) => text switch
    {
        "thisMonth" => FilterPeriod.ThisMonth,
        "thisYear" => FilterPeriod.ThisYear,
        "last12Months" => FilterPeriod.Last12Months,
        "custom" => FilterPeriod.Custom,
        _ => FilterPeriod.All,
    };
}
