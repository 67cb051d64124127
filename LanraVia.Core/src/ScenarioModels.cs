/*
 * Immutable records pairing scenario changes with identities, and baseline-versus-scenario values
 * per month and per savings goal.
 */
namespace LanraVia.Core;

public sealed record ScenarioAdjustment(Guid Id, ScenarioChange Change)
{
    /// <summary>
    /// Assigns a new random Guid, so two adjustments wrapping equal changes still differ under
    /// record value equality.
    /// </summary>
    public ScenarioAdjustment(ScenarioChange change) : this(Guid.NewGuid(), change)
    {
    }
}

public sealed record ProjectionPoint(DateTime Month, decimal Baseline, decimal Scenario);

public sealed record GoalImpact(SavingsGoal Goal, DateTime? BaselineDate, DateTime? ScenarioDate);
