namespace LanraVia.Core;

/// <summary>Where a category sits against its budget in a given month.</summary>
public enum BudgetLevel
{
    /// <summary>No budget set, or spending comfortably under the alert level.</summary>
    OnTrack,

    /// <summary>Spending has reached the alert level but is still within the budget.</summary>
    Warning,

    /// <summary>Spending is at or over the full budget.</summary>
    Over
}
