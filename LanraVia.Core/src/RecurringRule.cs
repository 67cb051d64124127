using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A generating rule that recurs on a regular date: rent, periodic withdrawals, pocket money.
/// The firing dates are computed from the start date and the frequency, not stored:
/// the schedule is a function of the rule, never a second source of truth.
/// </summary>
public sealed record RecurringRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public TransactionKind Kind { get; init; }
    public decimal Amount { get; init; }
    public string CategoryId { get; init; } = "";
    public string AccountId { get; init; } = Account.MainId;
    public string Note { get; init; } = "";
    /// <summary>Only for a transfer: the destination account of the movement that is generated.</summary>
    public string? TransferToAccountId { get; init; }
    public Frequency Frequency { get; init; } = Frequency.Monthly;
    public DateTime StartDate { get; init; }
    public DateTime? EndDate { get; init; }

    /// <summary>
    /// The date of the last scheduling performed for this rule; null if never applied.
    /// The cursor makes the scheduling idempotent: calculating again does not duplicate the transactions.
    /// </summary>
    public DateTime? LastGenerated { get; init; }

    /// <summary>
    /// All the occurrences after <paramref name="after"/> (minimum threshold exclusive) up to
    /// <paramref name="through"/> included, in ascending order.
    /// </summary>
    public List<DateTime> Occurrences(DateTime? after, DateTime through)
    {
        var result = new List<DateTime>();
        // The 2000 cap bounds the loop when the rule has no end date and a far limit; a daily rule
        // therefore yields at most 2000 occurrences counted from the start date.
        for (int i = 0; i < 2000; i++)
        {
            DateTime occurrence;
            try
            {
                // Each occurrence is computed from the start date with index i rather than from
                // the previous one, so month-end clamping does not drift: a start on the 31st
                // stays on the 31st where the month allows it.
                occurrence = Frequencies.Add(Frequency, StartDate, i);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Stepping past the representable date range ends the series instead of failing
                // the whole call.
                break;
            }
            if (EndDate is { } end && occurrence > end) break;   // past the deadline: finished
            if (occurrence > through) break;                      // later than the requested limit
            // Skipping with continue rather than break is needed because the early indices fall
            // before the cursor while later ones may still be due.
            if (after is { } floor && occurrence <= floor) continue; // before the cursor
            // Occurrences are normalized to midday, so comparisons with the floor and limit use
            // the raw dates but the returned values do not carry their time of day.
            result.Add(Cal.Midday(occurrence));
        }
        return result;
    }

    /// <summary>The first occurrence after <paramref name="date"/> and after the last scheduling,
    /// looking up to two years ahead; null if there is none.</summary>
    public DateTime? NextOccurrence(DateTime date)
    {
        // The two-year window keeps the search finite; a rule whose next date lies further out
        // reports null.
        var through = date.AddYears(2);
        // The later of the given date and the cursor is used as the exclusive floor, so an
        // occurrence already generated is never reported again.
        var occurrences = Occurrences(Cal.Max(date, LastGenerated ?? Cal.DistantPast), through);
        return occurrences.Count > 0 ? occurrences[0] : null;
    }

    /// <summary>The transaction generated for the occurrence <paramref name="date"/>.</summary>
    internal Transaction TransactionOn(DateTime date) => new()
    {
        Kind = Kind,
        Amount = Amount,
        Date = date,
        CategoryId = CategoryId,
        Note = Note,
        AccountId = AccountId,
        RecurringRuleId = Id,
        TransferToAccountId = TransferToAccountId
    };

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)),
        ("kind", J.Str(TransactionKinds.ToText(Kind))),
        ("amount", J.Amount(Amount)),
        ("category", J.Str(CategoryId)),
        ("account", J.Str(AccountId)),
        ("note", J.Str(Note)),
        ("transferTo", J.OptStr(TransferToAccountId)),
        ("frequency", J.Str(Frequencies.ToText(Frequency))),
        ("startDate", J.Date(StartDate)),
        ("endDate", J.OptDate(EndDate)),
        ("lastGenerated", J.OptDate(LastGenerated)));

    /// <summary>
    /// A missing account falls back to the same default as a new rule, and a missing note to empty;
    /// identity, kind, amount, category, frequency and start date are required.
    /// </summary>
    public static RecurringRule FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        Kind = TransactionKinds.Parse(J.ReqStr(json, "kind")),
        Amount = J.ReqAmount(json, "amount"),
        CategoryId = J.ReqStr(json, "category"),
        AccountId = J.GetStr(json, "account") ?? Account.MainId,
        Note = J.GetStr(json, "note") ?? "",
        TransferToAccountId = J.GetStr(json, "transferTo"),
        Frequency = Frequencies.Parse(J.ReqStr(json, "frequency")),
        StartDate = J.ReqDate(json, "startDate"),
        EndDate = J.GetDate(json, "endDate"),
        LastGenerated = J.GetDate(json, "lastGenerated")
    };
}
