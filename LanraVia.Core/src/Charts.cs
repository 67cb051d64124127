namespace LanraVia.Core;

#region Totali del periodo

/// <summary>Entrate, uscite e saldo di un periodo, nella moneta principale.</summary>
public sealed record PeriodTotals(decimal Income = 0m, decimal Expenses = 0m)
{
    /// <summary>Entrate meno uscite.</summary>
    public decimal Balance => Income - Expenses;
}

#endregion

#region Torta per categorie

/// <summary>
/// Quanto c'è in una categoria nel periodo, sul totale.
/// Il totale è nella moneta principale; <see cref="Share"/> da 0 a 1.
/// </summary>
public sealed record CategoryTotal(TransactionCategory Category, decimal Total, double Share)
{
    /// <summary>Quella della categoria.</summary>
    public string Id => Category.Id;
}

/// <summary>Una fetta della torta: una categoria, o l'insieme di quelle rimaste fuori.</summary>
/// <param name="Category">null solo per la fetta delle altre categorie.</param>
/// <param name="OthersCount">Quante categorie ha raccolte la fetta, zero se è una singola.</param>
/// <param name="Total">Il totale nella moneta principale.</param>
/// <param name="Share">Da 0 a 1, sul totale della torta.</param>
public sealed record CategorySlice(
    TransactionCategory? Category, int OthersCount, decimal Total, double Share)
{
    /// <summary>Quella della categoria, o «altre» per la fetta che le raccoglie.</summary>
    public string Id => Category?.Id ?? "altre";

    /// <summary>Vero per la fetta delle categorie raccolte insieme.</summary>
    public bool IsOthers => Category is null;

    /// <summary>Il nome della categoria, o quello delle sole altre categorie messe insieme.</summary>
    public string Name => Category?.Name ?? L.F("Altre %lld categorie", OthersCount);
}

/// <summary>Da quanto già calcolato al suo disegno.</summary>
public static class CategoryTotals
{
    /// <summary>
    /// Le fette della torta: se le categorie sono poche una fetta ciascuna, se superano quelle
    /// concesse le prime si tengono da sole e il resto va in una fetta sola, «Altre n categorie».
    /// </summary>
    public static List<CategorySlice> Slices(this IReadOnlyList<CategoryTotal> totals, int maxSlices = 6)
    {
        // With no more categories than allowed slices, nothing is grouped.
        if (totals.Count <= maxSlices)
            return totals.Select(total =>
                new CategorySlice(total.Category, 0, total.Total, total.Share)).ToList();

        // One place is kept for the grouped slice. For example, 8 totals with maxSlices 6 keep the
        // first 5 on their own and group the last 3, giving 6 slices in all. The totals are taken
        // in the order given, so the ones kept should come first.
        var rest = totals.Skip(maxSlices - 1).ToList();
        var slices = new List<CategorySlice>();
        slices.AddRange(totals.Take(maxSlices - 1).Select(total =>
            new CategorySlice(total.Category, 0, total.Total, total.Share)));
        // The grouped share is the sum of the grouped shares, so all the shares still add up to
        // the same total as before.
        slices.Add(new CategorySlice(null, rest.Count, rest.Sum(item => item.Total), rest.Sum(item => item.Share)));
        return slices;
    }
}

#endregion

#region Andamento mensile

/// <summary>Entrate, uscite e saldo di un mese, nella moneta principale.</summary>
public sealed record MonthTotals(DateTime Month, decimal Income, decimal Expenses)
{
    /// <summary>Entrate meno uscite.</summary>
    public decimal Balance => Income - Expenses;
}

#endregion

#region Geometria della torta

/// <summary>
/// A quale fetta della torta appartiene un punto: basta l'angolo rispetto al centro, perché
/// le fette si susseguono tutte intorno.
/// </summary>
public static class PieHitTest
{
    /// <summary>Il numero della fetta sotto l'angolo, null se la torta è vuota.</summary>
    public static int? SliceIndex(double angle, IReadOnlyList<double> values)
    {
        var total = values.Sum();
        // With an empty list or all-zero values no slice can be hit.
        if (total <= 0)
            return null;
        var turn = Math.Tau;
        // This folds any angle, negative or beyond a full turn, into 0..τ and scales it onto the
        // sum of the values. For example, with an angle of −π/2 and values [1,1,2], it lands at 3
        // of 4.
        var position = ((angle % turn) + turn) % turn / turn * total;
        for (var index = 0; index < values.Count; index++)
        {
            // Subtracting values in order walks the slices around. Continuing the example, 3
            // becomes 2, then 1, then −1, so the angle falls in slice 2.
            position -= values[index];
            // A point exactly on a boundary belongs to the next slice.
            if (position < 0)
                return index;
        }
        // Alla fine del giro resta quel che non ha coperto le fette per l'arrotondamento.
        return values.Count - 1;
    }
}

#endregion

#region Budget

/// <summary>
/// Quanto s'è speso in una categoria nel mese e quanto ci si è posti di spendere.
/// Tutto nella moneta principale.
/// </summary>
public sealed record BudgetStatus(TransactionCategory Category, decimal Budget, decimal Spent)
{
    /// <summary>Quella della categoria.</summary>
    public string Id => Category.Id;

    /// <summary>Quanto resta sul budget; se è negativo, s'è sforato.</summary>
    public decimal Remaining => Budget - Spent;

    /// <summary>Quanto del budget è coperto, anche oltre il 100 per cento se s'è sforato.</summary>
    public double Fraction => Budget > 0 ? Dec.ToDouble(Spent / Budget) : 0;

    /// <summary>A che punto sta il budget: a posto, quasi finito o scavallato.</summary>
    public BudgetLevel Level => Spent > Budget ? BudgetLevel.Over
        : Fraction >= 0.8 ? BudgetLevel.Warning : BudgetLevel.OnTrack;
}
#endregion
