namespace LanraVia.Core;

/// <summary>The time window a transaction filter or search is restricted to.</summary>
public enum FilterPeriod
{
    /// <summary>No period restriction — every transaction.</summary>
    All,

    /// <summary>The current calendar month.</summary>
    ThisMonth,

    /// <summary>The current calendar year.</summary>
    ThisYear,

    /// <summary>The 12 months up to and including the selected month.</summary>
    Last12Months,

    /// <summary>An explicit inclusive start-to-end date range.</summary>
    Custom
}
