using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>A sum to put aside, optionally by a deadline, with the payments and withdrawals made so far.</summary>
public sealed record SavingsGoal
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Symbol { get; init; } = "star";
    public decimal Target { get; init; }
    public DateTime? Deadline { get; init; }
    public DateTime CreatedAt { get; init; } = Cal.Now;
    public IReadOnlyList<Contribution> Contributions { get; init; } = [];

    public decimal Saved => Contributions.Sum(item => item.Amount);

    /// <summary>What is still missing; zero once the target is reached.</summary>
    public decimal Remaining => Math.Max(0, Target - Saved);

    /// <summary>From 0 to 1.</summary>
    public double Fraction => Target > 0 ? Math.Clamp(Dec.ToDouble(Saved / Target), 0, 1) : 0;

    public GoalStatus Status(DateTime now)
    {
        if (Target > 0 && Saved >= Target) return GoalStatus.Completed;
        if (Deadline is not { } deadline) return GoalStatus.NoDeadline;
        if (Cal.StartOfDay(now) > Cal.StartOfDay(deadline)) return GoalStatus.Overdue;
        return ProjectedCompletion(now) is { } completion && completion <= deadline ? GoalStatus.OnTrack : GoalStatus.Behind;
    }

    /// <summary>How much to put aside each month, up to the month of the deadline included; null without a deadline.</summary>
    public decimal? MonthlyNeeded(DateTime now)
    {
        if (Deadline is not { } deadline) return null;
        var months = Math.Max(1, (deadline.Year - now.Year) * 12 + deadline.Month - now.Month + 1);
        return Dec.CentsUp(Remaining / months);
    }

    /// <summary>
    /// When the target is reached at the pace saved so far (per month since the goal was made);
    /// null before anything has been saved.
    /// </summary>
    public DateTime? ProjectedCompletion(DateTime now) => Remaining == 0
        ? (Contributions.Count > 0 ? Contributions.Max(item => item.Date) : CreatedAt)
        : CompletionAt(now, MonthlyPace(now));

    /// <summary>What was put aside per month on average since the goal was made.</summary>
    internal decimal MonthlyPace(DateTime now) => Saved / Math.Max(1, Cal.MonthsBetween(CreatedAt, now));

    /// <summary>When the remaining sum is reached putting aside <paramref name="pace"/> a month; null when nothing is put aside.</summary>
    internal DateTime? CompletionAt(DateTime now, decimal pace) =>
        pace <= 0 ? null : Cal.StartOfDay(now).AddMonths((int)Math.Min(1200, Math.Ceiling(Remaining / pace)));

    public bool Equals(SavingsGoal? other) => other is not null && Id == other.Id && Name == other.Name
        && Symbol == other.Symbol && Target == other.Target && Deadline == other.Deadline
        && CreatedAt == other.CreatedAt && Seq.Eq(Contributions, other.Contributions);

    public override int GetHashCode() => HashCode.Combine(Id, Name, Symbol, Target, Deadline, CreatedAt);

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("name", J.Str(Name)), ("symbol", J.Str(Symbol)), ("target", J.Amount(Target)),
        ("deadline", J.OptDate(Deadline)), ("createdAt", J.Date(CreatedAt)),
        ("contributions", J.Arr(Contributions, item => item.ToJson())));

    public static SavingsGoal FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        Name = J.ReqStr(json, "name"),
        Symbol = J.GetStr(json, "symbol") ?? "star",
        Target = J.ReqAmount(json, "target"),
        Deadline = J.GetDate(json, "deadline"),
        CreatedAt = J.ReqDate(json, "createdAt"),
        Contributions = J.GetList(json, "contributions", Contribution.FromJson),
    };
}
