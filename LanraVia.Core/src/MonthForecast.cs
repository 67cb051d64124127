namespace LanraVia.Core;

/// <summary>Projection for a month that has not closed yet:
/// actual totals up to now, plus recurring that has not fired,
/// plus an estimate for the variable expenses that are still expected.</summary>
public sealed record MonthForecast(PeriodTotals Actual,
                                   PeriodTotals UpcomingRecurring,
                                   decimal EstimatedVariableExpenses,
                                   int DaysRemaining,
                                   int BasisMonths)
{
    /// <summary>
    /// Expenses are subtracted as positive amounts; the variable estimate is added to what already
    /// happened, so it should cover only spending still expected after today.
    /// </summary>
    public decimal ProjectedBalance =>
        Actual.Balance + UpcomingRecurring.Income - UpcomingRecurring.Expenses - EstimatedVariableExpenses;
}
