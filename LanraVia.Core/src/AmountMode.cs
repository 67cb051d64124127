namespace LanraVia.Core;

/// <summary>How a CSV file records money-in versus money-out.</summary>
public enum AmountMode
{
    /// <summary>One Amount column; income is positive, expenses are negative.</summary>
    Signed,

    /// <summary>Separate Income and Expense columns, both positive.</summary>
    Separate
}
