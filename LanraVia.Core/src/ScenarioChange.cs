/*
 * Represents scenario adjustments as records: a percent change to one category or to income, or a
 * fixed monthly expense.
 */
namespace LanraVia.Core;

public abstract record ScenarioChange
{
    public sealed record CategoryChange(string CategoryId, double Percent) : ScenarioChange;
    public sealed record IncomeChange(double Percent) : ScenarioChange;
    public sealed record MonthlyExpense(decimal Amount) : ScenarioChange;
}
