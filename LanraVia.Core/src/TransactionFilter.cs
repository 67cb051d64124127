using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A set of search criteria over <see cref="Transaction"/>s. Serialized with English keys,
/// so a saved search can be stored and exchanged.
///
/// The text search matches the transaction note, the categories whose folded name contains
/// the folded text, and the amount the text parses to with <see cref="AmountParser"/>.
/// </summary>
public sealed record TransactionFilter
{
    /// <summary>The text search; empty/blank: no text criterion.</summary>
    public string Text { get; init; } = "";

    /// <summary>The period; <see cref="FilterPeriod.All"/>: no interval.</summary>
    public FilterPeriod Period { get; init; } = FilterPeriod.All;

    /// <summary>Start of the custom interval (inclusive, from its day).</summary>
    public DateTime? CustomStart { get; init; }

    /// <summary>End of the custom range (its whole day included).</summary>
    public DateTime? CustomEnd { get; init; }

    /// <summary>The kind, or <c>null</c> for any.</summary>
    public TransactionKind? Kind { get; init; }

    /// <summary>The selected categories; empty: any.</summary>
    public IReadOnlySet<string> CategoryIds { get; init; } = new HashSet<string>();

    /// <summary>Minimum amount (inclusive), or <c>null</c>.</summary>
    public decimal? MinAmount { get; init; }

    /// <summary>Maximum amount (included), or <c>null</c>.</summary>
    public decimal? MaxAmount { get; init; }

    /// <summary>If <c>true</c>, only transactions with at least one attachment.</summary>
    public bool OnlyWithAttachments { get; init; }

    /// <summary>If set, only transactions on that account or card.</summary>
    public string? AccountId { get; init; }

    /// <summary>The filter is empty (it doesn't exclude anything)?</summary>
    public bool IsEmpty => Equals(new TransactionFilter());

    /// <summary>Value equality; the categories are compared as sets.</summary>
    public bool Equals(TransactionFilter? other) =>
        other is not null
        && Text == other.Text
        && Period == other.Period
        && CustomStart == other.CustomStart
        && CustomEnd == other.CustomEnd
        && Kind == other.Kind
        && CategoryIds.SetEquals(other.CategoryIds)
        && MinAmount == other.MinAmount
        && MaxAmount == other.MaxAmount
        && OnlyWithAttachments == other.OnlyWithAttachments
        && AccountId == other.AccountId;

    /// <summary>
    /// The hash uses only the category count, not the set, so two filters with equal sets but
    /// different insertion order hash alike; CustomStart, CustomEnd and OnlyWithAttachments are
    /// left out, which only widens collisions and keeps equal filters hashing equally.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Text, Period, Kind, CategoryIds.Count, MinAmount, MaxAmount, AccountId);

    /// <summary>
    /// The date interval of the filter relative to <paramref name="today"/>, or <c>null</c> without limits.
    /// </summary>
    public DateInterval? Interval(DateTime today) => Period switch
    {
        FilterPeriod.ThisMonth => Cal.MonthInterval(today),

        FilterPeriod.ThisYear => Cal.YearInterval(today),

        // 12 months including the current one.
        FilterPeriod.Last12Months =>
            new DateInterval(Cal.MonthInterval(today).Start.AddMonths(-11), Cal.MonthInterval(today).End),

        FilterPeriod.Custom =>
            new DateInterval(
                CustomStart is { } start ? Cal.StartOfDay(start) : Cal.DistantPast,
                Cal.Max(
                    CustomStart is { } s ? Cal.StartOfDay(s) : Cal.DistantPast,
                    CustomEnd is { } end ? Cal.AddDaysSafe(Cal.StartOfDay(end), 1) : Cal.DistantFuture)),

        _ => null,
    };

    /// <summary>
    /// Tests a <see cref="Transaction"/> against the filter, with the interval and the text query
    /// already prepared once for the whole pass. With a non-empty text the transaction matches
    /// if its amount equals the parsed amount, its category is among the matching categories,
    /// or its note contains the text.
    /// </summary>
    internal bool Matches(Transaction transaction, Query query, DateInterval? interval)
    {
        // The cheap structural criteria run first so the text search, which may fold the note,
        // only runs on transactions that already pass them.
        if (interval is { } range && !range.Includes(transaction.Date)) return false;
        if (Kind is { } wanted && transaction.Kind != wanted) return false;
        // An empty category set means any category, so the membership test only applies when at
        // least one is selected.
        if (CategoryIds.Count > 0 && !CategoryIds.Contains(transaction.CategoryId)) return false;
        if (MinAmount is { } min && transaction.Amount < min) return false;
        if (MaxAmount is { } max && transaction.Amount > max) return false;
        if (OnlyWithAttachments && transaction.Attachments.Count == 0) return false;
        if (AccountId is { } account && transaction.AccountId != account) return false;
        // A blank query (only spaces or tabs) is no text criterion: every transaction that passed
        // the checks above matches.
        if (query.Text.Length == 0) return true;

        // The amount match is exact: a query of 12.5 matches an amount of 12.50 but not 12.49.
        var amountMatches = query.Amount is { } amount && amount == transaction.Amount;

        // The three text alternatives are ORed, so a query like "12" can match by amount even when
        // no note or category name contains it.
        return amountMatches || query.CategoryIds.Contains(transaction.CategoryId)
            || query.IsFoundIn(transaction.Note);
    }

    /// <summary>The prepared text search: the text with spaces/tabs trimmed at the ends,
    /// its folded version, the parsed amount and the categories whose name contains the text.
    /// Computed once per pass, not once per transaction.</summary>
    internal sealed class Query
    {
        /// <summary>
        /// Folded once here so each note comparison folds only the note, not the query again.
        /// </summary>
        private readonly string folded;
        /// <summary>
        /// Records whether the fast ordinal ignore-case path is usable; folding is only skipped
        /// when both query and note are pure ASCII.
        /// </summary>
        private readonly bool isAscii;

        public Query(string text, IEnumerable<TransactionCategory> categories)
        {
            // Only spaces and tabs are trimmed, so other whitespace such as newlines stays part of
            // the query.
            Text = text.Trim([' ', '\t']);
            folded = Fmt.Folded(Text);
            isAscii = Text.All(static character => character < 128);
            Amount = AmountParser.Parse(Text);
            // With an empty query no category matches; otherwise every category name would contain
            // the empty folded text.
            CategoryIds = Text.Length == 0
                ? new HashSet<string>()
                : categories.Where(category => Fmt.Folded(category.Name).Contains(folded, StringComparison.Ordinal))
                    .Select(static category => category.Id)
                    .ToHashSet();
        }

        public string Text { get; }

        public decimal? Amount { get; }

        public HashSet<string> CategoryIds { get; }

        /// <summary>
        /// For ASCII on both sides an ordinal ignore-case search gives the match without allocating
        /// a folded copy of the note; any non-ASCII character falls back to comparing folded
        /// strings.
        /// </summary>
        public bool IsFoundIn(string note) => isAscii && note.All(static character => character < 128)
            ? note.Contains(Text, StringComparison.OrdinalIgnoreCase)
            : Fmt.Folded(note).Contains(folded, StringComparison.Ordinal);
    }

    /// <summary>JSON for persisting saved searches: categories as a native array, sorted,
    /// and amounts in locale-invariant form.</summary>
    public JsonObject ToJson() => J.Obj(
        ("text", J.Str(Text)),
        ("period", J.Str(FilterPeriods.ToText(Period))),
        ("customStart", J.OptDate(CustomStart)),
        ("customEnd", J.OptDate(CustomEnd)),
        ("kind", Kind is { } kind ? J.Str(TransactionKinds.ToText(kind)) : null),
        ("categoryIDs", J.Arr(CategoryIds.Order(StringComparer.Ordinal), J.Str)),
        ("minAmount", J.OptAmount(MinAmount)),
        ("maxAmount", J.OptAmount(MaxAmount)),
        ("onlyWithAttachments", J.Bool(OnlyWithAttachments)),
        ("accountID", J.OptStr(AccountId)));

    /// <summary>
    /// Parses the output of <see cref="ToJson"/> leniently: missing fields keep the empty
    /// filter's values.
    /// </summary>
    public static TransactionFilter FromJson(JsonObject json) => new()
    {
        Text = J.GetStr(json, "text") ?? "",
        Period = FilterPeriods.Parse(J.GetStr(json, "period")),
        CustomStart = J.GetDate(json, "customStart"),
        CustomEnd = J.GetDate(json, "customEnd"),
        Kind = J.GetStr(json, "kind") is { } kindText ? TransactionKinds.Parse(kindText) : null,
        CategoryIds = J.GetStrings(json, "categoryIDs").ToHashSet(),
        MinAmount = J.GetAmount(json, "minAmount"),
        MaxAmount = J.GetAmount(json, "maxAmount"),
        OnlyWithAttachments = J.GetBool(json, "onlyWithAttachments") ?? false,
        AccountId = J.GetStr(json, "accountID"),
    };
}
