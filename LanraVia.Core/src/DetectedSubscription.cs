using System.Diagnostics.CodeAnalysis;

namespace LanraVia.Core;

/// <summary>
/// Addebito ricorrente rilevato.
/// </summary>
public sealed record DetectedSubscription
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string CategoryId { get; init; }
    public required string AccountId { get; init; }
    public required Frequency Frequency { get; init; }

    /// <summary>Importo dell'ultimo addebito.</summary>
    public required decimal Amount { get; init; }

    public decimal? PreviousAmount { get; init; }
    public required int Occurrences { get; init; }
    public required DateTime LastDate { get; init; }
    public required DateTime NextExpected { get; init; }
    public bool IsRecurring { get; init; }

    /// <summary>
    /// Weekly is Amount * 52 / 12, for example 10 becomes 43.33; monthly or any other frequency
    /// uses Amount as it is.
    /// </summary>
    public decimal MonthlyCost => Frequency switch
    {
        Frequency.Weekly => Dec.Cents(Amount * 52 / 12),
        Frequency.Yearly => Dec.Cents(Amount / 12),
        _ => Amount,
    };

    /// <summary>
    /// Not rounded, unlike MonthlyCost, so AnnualCost may differ from MonthlyCost * 12, for example
    /// 520 against 519.96.
    /// </summary>
    public decimal AnnualCost => Frequency switch
    {
        Frequency.Weekly => Amount * 52,
        Frequency.Yearly => Amount,
        _ => Amount * 12,
    };

    /// <summary>Il costo è aumentato di oltre il 2% rispetto all'addebito precedente.</summary>
    public bool PriceIncreased => PreviousAmount is { } prev && prev > 0 && Amount > prev * 1.02m;

    /// <summary>
    /// L'addebito atteso è in ritardo: tolleranza di 3 giorni per il settimanale,
    /// 7 per il mensile e 20 per l'annuale.
    /// </summary>
    public bool IsLate(DateTime today)
    {
        var tolerance = Frequency switch
        {
            Frequency.Weekly => 3,
            Frequency.Yearly => 20,
            _ => 7,
        };
        // The day count is added to the expected date, so a weekly charge counts as late only
        // after the fourth day past it.
        return today > Cal.AddDaysSafe(NextExpected, tolerance);
    }
}
