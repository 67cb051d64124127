namespace LanraVia.Core;

/// <summary>Recurring movements, category rules, work and salary, saved searches, goals and the forecast.</summary>
public sealed partial class Ledger
{
    /// <summary>Puts the item in place of the one with the same key, or at the end.</summary>
    private static void Put<T>(List<T> list, T item, Func<T, bool> sameKey)
    {
        var index = list.FindIndex(existing => sameKey(existing));
        if (index >= 0) list[index] = item;
        else list.Add(item);
    }

    // ---- recurring ----

    public void SaveRecurringRule(RecurringRule rule)
    {
        if (rule.Amount <= 0) throw CoreException.Of(ErrorCode.AmountNotPositive);
        if (rule.EndDate is { } end && end < rule.StartDate) throw CoreException.Of(ErrorCode.InvalidRecurrence);
        CheckAccounts(rule.AccountId, rule.TransferToAccountId, rule.CategoryId);
        if (rule.TransferToAccountId is null) CheckCategory(rule.CategoryId, rule.Kind);
        Put(recurringRules, rule, item => item.Id == rule.Id);
    }

    /// <summary>Removes the rule; the movements it made stay, and a loan it paid is no longer linked to it.</summary>
    public void DeleteRecurringRule(Guid id)
    {
        recurringRules.RemoveAll(rule => rule.Id == id);
        for (var index = 0; index < loans.Count; index++)
            if (loans[index].RecurringRuleId == id) loans[index] = loans[index] with { RecurringRuleId = null };
    }

    /// <summary>
    /// Adds every occurrence that came due after each rule's cursor, through the day of
    /// <paramref name="now"/>, and moves the cursor, so a second call adds nothing. A salary is not
    /// generated on a day of unemployment. Returns how many movements were added.
    /// </summary>
    public int GenerateRecurring(DateTime now)
    {
        var added = 0;
        for (var index = 0; index < recurringRules.Count; index++)
        {
            var rule = recurringRules[index];
            var due = rule.Occurrences(rule.LastGenerated, Cal.EndOfDay(now));
            if (due.Count == 0) continue;
            foreach (var date in due)
            {
                if (Paused(rule, date)) continue;
                transactions.Add(rule.TransactionOn(date));
                added++;
            }
            recurringRules[index] = rule with { LastGenerated = due[^1] };
        }
        return added;
    }

    /// <summary>A salary is not paid on a day of unemployment.</summary>
    private bool Paused(RecurringRule rule, DateTime date) =>
        rule.Kind == TransactionKind.Income && rule.CategoryId == TransactionCategory.SalaryId && IsUnemployed(date);

    // ---- category rules ----

    public void SaveCategoryRule(CategoryRule rule)
    {
        if (rule.Pattern.Trim().Length == 0) throw CoreException.Of(ErrorCode.EmptyPattern);
        if (Category(rule.CategoryId) is null || rule.CategoryId == TransactionCategory.TransferId)
            throw CoreException.Of(ErrorCode.UnknownCategory, rule.CategoryId);
        Put(categoryRules, rule, item => item.Id == rule.Id);
    }

    public void DeleteCategoryRule(Guid id) => categoryRules.RemoveAll(rule => rule.Id == id);

    /// <summary>Moves the rule up (negative offset) or down the order, within the list.</summary>
    public void MoveCategoryRule(Guid id, int offset)
    {
        var index = categoryRules.FindIndex(rule => rule.Id == id);
        if (index < 0) return;
        var rule = categoryRules[index];
        categoryRules.RemoveAt(index);
        categoryRules.Insert(Math.Clamp(index + offset, 0, categoryRules.Count), rule);
    }

    /// <summary>The movement in the category of the first rule matching its note, when that category is of its kind.</summary>
    public Transaction Categorized(Transaction transaction)
    {
        if (transaction.IsTransfer) return transaction;
        foreach (var rule in categoryRules)
        {
            if (!rule.Matches(transaction.Note)) continue;
            if (Category(rule.CategoryId) is { } category && category.Kind == transaction.Kind && category.Id != TransactionCategory.TransferId)
                return transaction with { CategoryId = category.Id };
        }
        return transaction;
    }

    /// <summary>
    /// Puts the movements left in the "other" category of their kind in the category their rules
    /// say; returns how many changed category.
    /// </summary>
    public int ApplyCategoryRules()
    {
        var changed = 0;
        for (var index = 0; index < transactions.Count; index++)
        {
            if (transactions[index].CategoryId != TransactionCategory.FallbackId(transactions[index].Kind)) continue;
            var categorized = Categorized(transactions[index]);
            if (categorized.CategoryId == transactions[index].CategoryId) continue;
            transactions[index] = categorized;
            changed++;
        }
        return changed;
    }

    // ---- work and salary ----

    /// <summary>Saves the period; an empty id marks a new one, which gets an id of its own.</summary>
    public void SaveUnemploymentPeriod(UnemploymentPeriod period)
    {
        if (period.Id == Guid.Empty) period = period with { Id = Guid.NewGuid() };
        if (period.End is { } end && Cal.StartOfDay(end) < Cal.StartOfDay(period.Start)) throw CoreException.Of(ErrorCode.EndBeforeStart);
        var others = unemploymentPeriods.Where(item => item.Id != period.Id).ToList();
        if (period.End is null && others.Any(item => item.End is null)) throw CoreException.Of(ErrorCode.AlreadyUnemployed);
        var days = new DateInterval(Cal.StartOfDay(period.Start),
            period.End is { } last ? Cal.AddDaysSafe(Cal.StartOfDay(last), 1) : Cal.DistantFuture);
        if (others.Any(item => item.Overlaps(days))) throw CoreException.Of(ErrorCode.Overlapping);
        Put(unemploymentPeriods, period, item => item.Id == period.Id);
    }

    public void DeleteUnemploymentPeriod(Guid id) => unemploymentPeriods.RemoveAll(period => period.Id == id);

    /// <summary>The period of unemployment going on today, if any.</summary>
    public UnemploymentPeriod? CurrentUnemployment => unemploymentPeriods.FirstOrDefault(period => period.IsCurrent);

    public bool IsUnemployed(DateTime date) => unemploymentPeriods.Any(period => period.Contains(date));

    /// <summary>Whether a salary is already recorded in the month of <paramref name="today"/>.</summary>
    public bool HasSalary(DateTime today)
    {
        var month = Cal.MonthInterval(today);
        return transactions.Any(item => IsSalary(item) && month.Includes(item.Date));
    }

    /// <summary>The latest salary recorded.</summary>
    public Transaction? LastSalary => transactions.Where(IsSalary).MaxBy(item => item.Date);

    private static bool IsSalary(Transaction item) =>
        !item.IsTransfer && item.Kind == TransactionKind.Income && item.CategoryId == TransactionCategory.SalaryId;

    // ---- saved searches ----

    public void SaveSearch(SavedSearch search)
    {
        if (search.Name.Trim().Length == 0) throw CoreException.Of(ErrorCode.SearchEmptyName);
        Put(savedSearches, search with { Name = search.Name.Trim() }, item => item.Id == search.Id);
    }

    public void DeleteSearch(Guid id) => savedSearches.RemoveAll(search => search.Id == id);

    // ---- goals ----

    public void SaveGoal(SavingsGoal goal)
    {
        if (goal.Name.Trim().Length == 0) throw CoreException.Of(ErrorCode.GoalEmptyName);
        if (goal.Target <= 0) throw CoreException.Of(ErrorCode.GoalTargetNotPositive);
        Put(savingsGoals, goal with { Name = goal.Name.Trim() }, item => item.Id == goal.Id);
    }

    public void DeleteGoal(Guid id) => savingsGoals.RemoveAll(goal => goal.Id == id);

    /// <summary>A payment (positive) or a withdrawal (negative) on the goal.</summary>
    public void AddContribution(decimal amount, Guid goalId, DateTime date, string? note)
    {
        var index = GoalIndex(goalId);
        var goal = savingsGoals[index];
        if (amount == 0) throw CoreException.Of(ErrorCode.ZeroContribution);
        if (amount < 0 && -amount > goal.Saved) throw CoreException.Of(ErrorCode.WithdrawalTooLarge);
        savingsGoals[index] = goal with { Contributions = [.. goal.Contributions, new Contribution(date, amount, note?.Trim() ?? "")] };
    }

    public void DeleteContribution(Guid id, Guid goalId)
    {
        var index = GoalIndex(goalId);
        savingsGoals[index] = savingsGoals[index] with { Contributions = savingsGoals[index].Contributions.Where(item => item.Id != id).ToList() };
    }

    private int GoalIndex(Guid id)
    {
        var index = savingsGoals.FindIndex(goal => goal.Id == id);
        return index >= 0 ? index : throw CoreException.Of(ErrorCode.GoalNotFound);
    }

    // ---- forecast ----

    /// <summary>
    /// The current month's projection: what happened up to today, the recurring movements still
    /// due this month (no salary while unemployed), and the variable expenses still expected for the days left, at the daily
    /// average of the last <paramref name="months"/> complete months that have movements (of the
    /// days passed of this month, when there are none).
    /// </summary>
    public MonthForecast Forecast(DateTime now, int months)
    {
        var month = Cal.MonthInterval(now);
        var tomorrow = Cal.StartOfDay(now).AddDays(1);
        var actual = Totals(new DateInterval(month.Start, tomorrow));

        decimal upcomingIncome = 0, upcomingExpenses = 0;
        foreach (var rule in recurringRules.Where(rule => rule.TransferToAccountId is null))
        {
            var due = rule.Occurrences(Cal.Max(Cal.EndOfDay(now), rule.LastGenerated ?? Cal.DistantPast), month.End.AddTicks(-1))
                .Count(date => !Paused(rule, date));
            if (rule.Kind == TransactionKind.Income) upcomingIncome += due * rule.Amount;
            else upcomingExpenses += due * rule.Amount;
        }

        var basis = CompleteMonths(now, months);
        var daily = basis.Count > 0
            ? basis.Sum(VariableExpenses) / basis.Sum(interval => (interval.End - interval.Start).Days)
            : VariableExpenses(new DateInterval(month.Start, tomorrow)) / now.Day;
        var daysRemaining = Cal.DaysInMonth(now) - now.Day;
        return new MonthForecast(actual, new PeriodTotals(upcomingIncome, upcomingExpenses), Dec.Cents(daily * daysRemaining),
            daysRemaining, basis.Count);
    }

    /// <summary>The last <paramref name="months"/> complete months before the one of <paramref name="now"/> that have movements.</summary>
    private List<DateInterval> CompleteMonths(DateTime now, int months) =>
        Enumerable.Range(1, months).Select(back => Cal.MonthInterval(Cal.StartOfMonth(now).AddMonths(-back)))
            .Where(interval => transactions.Any(item => interval.Includes(item.Date))).ToList();

    /// <summary>The expenses of the interval that no recurring rule made.</summary>
    private decimal VariableExpenses(DateInterval interval) => transactions
        .Where(item => item.CountsInTotals && item.Kind == TransactionKind.Expense && item.RecurringRuleId is null && interval.Includes(item.Date))
        .Sum(item => item.Amount);
}
