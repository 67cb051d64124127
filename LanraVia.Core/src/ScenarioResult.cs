/*
 * Pairs baseline and scenario income and expenses with projection points and goal impacts, and
 * derives both savings figures from them.
 */
namespace LanraVia.Core;

public sealed record ScenarioResult(
    decimal BaselineIncome,
    decimal BaselineExpenses,
    decimal ScenarioIncome,
    decimal ScenarioExpenses,
    int BasisMonths,
    IReadOnlyList<ProjectionPoint> Projection,
    IReadOnlyList<GoalImpact> Goals)
{
    public decimal BaselineSavings => BaselineIncome - BaselineExpenses;
    public decimal ScenarioSavings => ScenarioIncome - ScenarioExpenses;
    /// <summary>
    /// For example, baseline savings of 500 and scenario savings of 800 give 300.
    /// </summary>
    public decimal MonthlyDifference => ScenarioSavings - BaselineSavings;
}
