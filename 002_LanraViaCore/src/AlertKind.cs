namespace LanraVia.Core;

/// <summary>The kind of smart alert a month can raise.</summary>
public enum AlertKind
{
    /// <summary>
    /// Implicit values run 0 to 3, so default(AlertKind) is UnusualSpending.
    /// </summary>
    UnusualSpending,
    PossibleDuplicate,
    LowBalance,
    NegativeForecast
}
