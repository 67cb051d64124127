namespace LanraVia.Core;

/// <summary>Wealth, subscriptions, smart alerts, shared expenses and "what if" scenarios.</summary>
public sealed partial class Ledger
{
    // ---- wealth ----

    /// <summary>
    /// Saves the loan; with <paramref name="createRecurring"/> its monthly installment becomes a
    /// recurring movement, linked through <see cref="Loan.RecurringRuleId"/>; one already linked
    /// is brought in line on every save.
    /// </summary>
    public void SaveLoan(Loan loan, bool createRecurring)
    {
        if (loan.Name.Trim().Length == 0) throw CoreException.Of(ErrorCode.WealthEmptyName);
        if (loan.Principal <= 0 || loan.Months <= 0 || loan.AnnualRate < 0) throw CoreException.Of(ErrorCode.InvalidLoan);
        loan = loan with { Name = loan.Name.Trim() };
        var existing = recurringRules.Find(rule => rule.Id == loan.RecurringRuleId);
        if (createRecurring || existing is not null)
        {
            var rule = (existing ?? new RecurringRule()) with
            {
                Kind = TransactionKind.Expense, Amount = loan.Installment, CategoryId = loan.CategoryId, AccountId = loan.AccountId,
                Note = "Rata " + loan.Name, Frequency = Frequency.Monthly, StartDate = loan.FirstPayment, EndDate = loan.LastPayment(),
                TransferToAccountId = null,
            };
            SaveRecurringRule(rule);
            loan = loan with { RecurringRuleId = rule.Id };
        }
        Put(loans, loan, item => item.Id == loan.Id);
    }

    /// <summary>Removes the loan and its linked recurring movement; the installments already recorded stay.</summary>
    public void DeleteLoan(Guid id)
    {
        if (loans.Find(loan => loan.Id == id)?.RecurringRuleId is { } ruleId) DeleteRecurringRule(ruleId);
        loans.RemoveAll(loan => loan.Id == id);
    }

    public void SaveAsset(Asset asset)
    {
        if (asset.Name.Trim().Length == 0) throw CoreException.Of(ErrorCode.WealthEmptyName);
        Put(assets, asset with { Name = asset.Name.Trim() }, item => item.Id == asset.Id);
    }

    public void AddValuation(decimal value, Guid assetId, DateTime date)
    {
        if (value < 0) throw CoreException.Of(ErrorCode.NegativeValue);
        var index = assets.FindIndex(asset => asset.Id == assetId);
        if (index < 0) throw CoreException.Of(ErrorCode.NotFound);
        var asset = assets[index];
        assets[index] = asset with { Valuations = asset.Valuations.Append(new Valuation(date, value)).OrderBy(item => item.Date).ToList() };
    }

    public void DeleteAsset(Guid id) => assets.RemoveAll(asset => asset.Id == id);

    /// <summary>The accounts' balances and the assets' values at the end of the day, less what is still owed on the loans.</summary>
    public NetWorth NetWorthAt(DateTime date)
    {
        date = Cal.EndOfDay(date);
        return new(BalancesAt(date).Values.Sum(), assets.Sum(asset => asset.ValueAt(date)), loans.Sum(loan => loan.RemainingAt(date)));
    }

    /// <summary>The net worth at the end of each of the last <paramref name="months"/> months, the current one at <paramref name="now"/>.</summary>
    public IReadOnlyList<NetWorthPoint> NetWorthTrend(int months, DateTime now) =>
        Enumerable.Range(0, months).Select(index =>
        {
            var end = Cal.Min(now, Cal.StartOfMonth(now).AddMonths(index - months + 2).AddTicks(-1));
            return new NetWorthPoint(end, NetWorthAt(end));
        }).ToList();

    // ---- subscriptions ----

    /// <summary>
    /// Expenses that repeat with the same note, a steady amount and a weekly, monthly or yearly
    /// rhythm (three charges, two for a yearly one), still going on and not ignored; those a
    /// recurring movement already makes are marked <see cref="DetectedSubscription.IsRecurring"/>.
    /// Their key is the folded note. The most expensive first.
    /// </summary>
    public IReadOnlyList<DetectedSubscription> DetectSubscriptions(DateTime now)
    {
        var covered = recurringRules.Select(rule => Fmt.Folded(rule.Note.Trim())).ToHashSet();
        var found = new List<DetectedSubscription>();
        var groups = transactions
            .Where(item => item.CountsInTotals && item.Kind == TransactionKind.Expense && item.Note.Trim().Length > 0)
            .GroupBy(item => Fmt.Folded(item.Note.Trim()));
        foreach (var group in groups)
        {
            if (ignoredSubscriptions.Contains(group.Key)) continue;
            var all = group.OrderBy(item => item.Date).ToList();
            var recent = all.TakeLast(6).ToList();
            if (recent.Count < 2) continue;
            var gaps = recent.Zip(recent.Skip(1), (a, b) => Cal.DayNumber(b.Date) - Cal.DayNumber(a.Date)).ToList();
            Frequency? rhythm = gaps.All(gap => gap is >= 5 and <= 9) ? Frequency.Weekly
                : gaps.All(gap => gap is >= 26 and <= 35) ? Frequency.Monthly
                : gaps.All(gap => gap is >= 350 and <= 380) ? Frequency.Yearly : null;
            if (rhythm is not { } frequency || (frequency != Frequency.Yearly && recent.Count < 3)) continue;
            var amounts = recent.Select(item => item.Amount).Order().ToList();
            var median = amounts[amounts.Count / 2];
            if (amounts.Any(amount => Math.Abs(amount - median) > median * 0.2m)) continue;
            var last = recent[^1];
            var next = Frequencies.Add(frequency, last.Date, 1);
            // One missed charge is tolerated; two mean the subscription has ended.
            if (now > Frequencies.Add(frequency, last.Date, 2)) continue;
            found.Add(new DetectedSubscription
            {
                Id = group.Key, Name = last.Note.Trim(), CategoryId = last.CategoryId, AccountId = last.AccountId,
                Frequency = frequency, Amount = last.Amount, PreviousAmount = recent[^2].Amount, Occurrences = all.Count,
                LastDate = last.Date, NextExpected = next,
                IsRecurring = covered.Contains(group.Key) || all.Any(item => item.RecurringRuleId is not null),
            });
        }
        return found.OrderByDescending(item => item.MonthlyCost).ToList();
    }

    /// <summary>Turns a found subscription into a recurring movement from its last charge on.</summary>
    public void MakeRecurring(DetectedSubscription subscription) => SaveRecurringRule(new RecurringRule
    {
        Kind = TransactionKind.Expense, Amount = subscription.Amount, CategoryId = subscription.CategoryId,
        AccountId = subscription.AccountId, Note = subscription.Name, Frequency = subscription.Frequency,
        StartDate = subscription.LastDate, LastGenerated = subscription.LastDate,
    });

    public void IgnoreSubscription(string key) => ignoredSubscriptions.Add(key);

    public void RestoreIgnoredSubscriptions() => ignoredSubscriptions.Clear();

    // ---- smart alerts ----

    /// <summary>The alerts of the kinds that <paramref name="settings"/> enables, less the dismissed ones.</summary>
    public IReadOnlyList<SmartAlert> Alerts(DateTime now, AlertSettings settings)
    {
        var alerts = new List<SmartAlert>();
        var month = Cal.MonthInterval(now);
        var endOfToday = Cal.EndOfDay(now);
        var expenses = transactions.Where(item => item.CountsInTotals && item.Kind == TransactionKind.Expense).ToList();

        if (settings.Enabled.Contains(AlertKind.UnusualSpending))
        {
            // An expense of this month more than three times the average of its category over the
            // previous twelve months, with at least three expenses to average.
            var year = new DateInterval(month.Start.AddYears(-1), month.Start);
            var averages = expenses.Where(item => year.Includes(item.Date)).GroupBy(item => item.CategoryId)
                .Where(group => group.Count() >= 3).ToDictionary(group => group.Key, group => group.Average(item => item.Amount));
            foreach (var item in expenses.Where(item => month.Includes(item.Date) && item.Date <= endOfToday))
            {
                if (!averages.TryGetValue(item.CategoryId, out var average) || item.Amount <= average * 3) continue;
                alerts.Add(new SmartAlert("spesa-insolita-" + J.GuidText(item.Id), AlertKind.UnusualSpending,
                    L.F("Spesa insolita: %@", Category(item.CategoryId)?.Name ?? item.CategoryId),
                    L.F("%@ il %@, contro una media di %@ in questa categoria.", Fmt.Currency(item.Amount), Fmt.DayMonth(item.Date), Fmt.Currency(Dec.Cents(average))),
                    [item.Id]));
            }
        }

        if (settings.Enabled.Contains(AlertKind.PossibleDuplicate))
        {
            // Two expenses of the last thirty days on the same account, same amount and same note, a day apart at most.
            var recent = expenses.Where(item => item.Date > now.AddDays(-30) && item.Date <= endOfToday && item.RecurringRuleId is null)
                .OrderBy(item => item.Date).ToList();
            for (var i = 0; i < recent.Count; i++)
                for (var j = i + 1; j < recent.Count && (recent[j].Date - recent[i].Date).TotalDays <= 1; j++)
                {
                    var (a, b) = (recent[i], recent[j]);
                    if (a.AccountId != b.AccountId || a.Amount != b.Amount || !Fmt.SameText(a.Note.Trim(), b.Note.Trim())) continue;
                    var name = a.Note.Trim().Length > 0 ? a.Note.Trim() : Category(a.CategoryId)?.Name ?? a.CategoryId;
                    alerts.Add(new SmartAlert($"doppione-{J.GuidText(a.Id)}-{J.GuidText(b.Id)}", AlertKind.PossibleDuplicate,
                        L.T("Possibile doppione"), L.F("Due uscite di %@ per «%@» a un giorno di distanza.", Fmt.Currency(a.Amount), name),
                        [b.Id, a.Id]));
                }
        }

        if (settings.Enabled.Contains(AlertKind.LowBalance))
        {
            var balances = BalancesAt(endOfToday);
            foreach (var account in accounts)
            {
                if (account.LowBalanceThreshold is not { } threshold || balances.GetValueOrDefault(account.Id) >= threshold) continue;
                alerts.Add(new SmartAlert($"saldo-basso-{account.Id}-{Fmt.IsoDay(month.Start)[..7]}", AlertKind.LowBalance,
                    L.F("Saldo basso: %@", account.Name),
                    L.F("Il saldo è %@, sotto la soglia di %@.", Fmt.Currency(balances.GetValueOrDefault(account.Id)), Fmt.Currency(threshold)),
                    []));
            }
        }

        if (settings.Enabled.Contains(AlertKind.NegativeForecast) && Forecast(now, 3) is { ProjectedBalance: < 0 } forecast)
            alerts.Add(new SmartAlert("previsione-negativa-" + Fmt.IsoDay(month.Start)[..7], AlertKind.NegativeForecast,
                L.T("Previsione in rosso"),
                L.F("A fine mese entrate e uscite del mese potrebbero chiudere a %@.", Fmt.CurrencySigned(forecast.ProjectedBalance)),
                []));

        return alerts.Where(alert => !dismissedAlerts.Contains(alert.Id)).ToList();
    }

    public void DismissAlert(string id) => dismissedAlerts.Add(id);

    // ---- shared expenses ----

    public Person AddPerson(string name)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw CoreException.Of(ErrorCode.SharedEmptyName);
        if (people.Any(person => Fmt.SameText(person.Name, clean))) throw CoreException.Of(ErrorCode.SharedDuplicateName);
        var person = new Person(clean);
        people.Add(person);
        return person;
    }

    /// <summary>Removes the person with their entries and their shares of the expenses.</summary>
    public void DeletePerson(Guid id)
    {
        people.RemoveAll(person => person.Id == id);
        sharedEntries.RemoveAll(entry => entry.PersonId == id);
        transactions = transactions.Select(item => item.Shares.Any(share => share.PersonId == id)
            ? item with { Shares = item.Shares.Where(share => share.PersonId != id).ToList() } : item).ToList();
    }

    public void AddSharedEntry(SharedEntry entry)
    {
        if (!people.Exists(person => person.Id == entry.PersonId)) throw CoreException.Of(ErrorCode.UnknownPerson);
        if (entry.Amount <= 0) throw CoreException.Of(ErrorCode.SharedAmountNotPositive);
        sharedEntries.Add(entry);
    }

    public void DeleteSharedEntry(Guid id) => sharedEntries.RemoveAll(entry => entry.Id == id);

    /// <summary>What the person owes me (positive) or I owe them (negative).</summary>
    public decimal SharedBalance(Guid personId) => SharedHistory(personId).Sum(item => item.Effect);

    /// <summary>
    /// The person's entries and their shares of my expenses, newest first, each with its effect
    /// on the balance: a share or a payment I made adds to what they owe me; a repayment they
    /// made, or an expense they paid for me, takes from it.
    /// </summary>
    public IReadOnlyList<SharedHistoryItem> SharedHistory(Guid personId)
    {
        var items = sharedEntries.Where(entry => entry.PersonId == personId).Select(entry =>
        {
            var (label, sign) = entry.Kind switch
            {
                SharedEntryKind.PaymentReceived => (L.T("Mi ha restituito"), -1),
                SharedEntryKind.PaymentMade => (L.T("Gli ho restituito"), 1),
                _ => (L.T("Ha pagato per me"), -1),
            };
            return new SharedHistoryItem(entry.Id, entry.Date, entry.Note.Length > 0 ? $"{label}: {entry.Note}" : label, sign * entry.Amount);
        }).ToList();
        foreach (var item in transactions)
            foreach (var share in item.Shares.Where(share => share.PersonId == personId))
                items.Add(new SharedHistoryItem(item.Id, item.Date,
                    item.Note.Length > 0 ? item.Note : Category(item.CategoryId)?.Name ?? item.CategoryId, share.Amount));
        return items.OrderByDescending(item => item.Date).ToList();
    }

    // ---- what if ----

    /// <summary>
    /// The monthly averages of the last <paramref name="months"/> complete months that have
    /// movements, against the same averages changed by the adjustments; the savings they add up
    /// to over the next twelve months, and when each unfinished goal is reached putting aside the
    /// difference on top of its pace so far.
    /// </summary>
    public ScenarioResult Simulate(IReadOnlyList<ScenarioAdjustment> adjustments, DateTime now, int months)
    {
        var basis = CompleteMonths(now, months);
        if (basis.Count == 0) return new ScenarioResult(0, 0, 0, 0, 0, [], []);

        var totals = basis.Select(Totals).ToList();
        var income = totals.Average(item => item.Income);
        var expenses = totals.Average(item => item.Expenses);
        var byCategory = basis.SelectMany(ExpensesByCategory).GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Total) / basis.Count);

        decimal scenarioIncome = income, scenarioExpenses = expenses;
        foreach (var adjustment in adjustments)
        {
            switch (adjustment.Change)
            {
                case ScenarioChange.CategoryChange(var categoryId, var percent):
                    scenarioExpenses += byCategory.GetValueOrDefault(categoryId) * Dec.FromDouble(percent);
                    break;
                case ScenarioChange.IncomeChange(var percent):
                    scenarioIncome += income * Dec.FromDouble(percent);
                    break;
                case ScenarioChange.MonthlyExpense(var amount):
                    scenarioExpenses += amount;
                    break;
            }
        }
        (income, expenses, scenarioIncome, scenarioExpenses) =
            (Dec.Cents(income), Dec.Cents(expenses), Dec.Cents(scenarioIncome), Dec.Cents(scenarioExpenses));
        var (savings, scenarioSavings) = (income - expenses, scenarioIncome - scenarioExpenses);

        var start = Cal.StartOfMonth(now);
        var projection = Enumerable.Range(1, 12)
            .Select(count => new ProjectionPoint(start.AddMonths(count), savings * count, scenarioSavings * count)).ToList();
        var goals = savingsGoals.Where(goal => goal.Status(now) != GoalStatus.Completed).Select(goal =>
        {
            var pace = goal.MonthlyPace(now);
            return new GoalImpact(goal, goal.CompletionAt(now, pace), goal.CompletionAt(now, pace + scenarioSavings - savings));
        }).ToList();
        return new ScenarioResult(income, expenses, scenarioIncome, scenarioExpenses, basis.Count, projection, goals);
    }
}
