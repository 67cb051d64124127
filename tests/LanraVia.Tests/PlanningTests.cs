/*
 * Tests the Ledger's planning features: recurring rules that generate each due occurrence once,
 * category rules matched by text in priority order, unemployment periods that stop salary
 * generation, the salary reminder, saved searches, and savings goals with payments and
 * withdrawals. The forecast combines three things: what already happened this month, recurring
 * occurrences still to come this month, and a daily spending rate from earlier months applied to
 * the days left. Rent builds the monthly 700 expense rule that several tests share.
 */
using static LanraVia.Tests.LedgerTests;

namespace LanraVia.Tests;

public class PlanningTests
{
    static ErrorCode Code(Action action) => Assert.Throws<CoreException>(action).Code;

    static RecurringRule Rent(DateTime start) => new()
    {
        Kind = TransactionKind.Expense, Amount = 700, CategoryId = "casa", Note = "Affitto", StartDate = start,
    };

    [Fact]
    public void RecurringRuleGeneratesWhatCameDueOnce()
    {
        var ledger = new Ledger();
        var rule = Rent(new DateTime(2026, 4, 1, 12, 0, 0));
        ledger.SaveRecurringRule(rule);
        // The rule starts two months before Now's month, so 3 occurrences are due. A second call
        // finds none, because LastGenerated has moved forward.
        Assert.Equal(3, ledger.GenerateRecurring(Now));
        Assert.Equal(0, ledger.GenerateRecurring(Now));
        Assert.All(ledger.Transactions, item => Assert.Equal(rule.Id, item.RecurringRuleId));
        // LastGenerated is the latest occurrence, in Now's month at the rule's time of day.
        Assert.Equal(new DateTime(2026, 6, 1, 12, 0, 0), ledger.RecurringRules[0].LastGenerated);
        // One month later, exactly one more occurrence falls due.
        Assert.Equal(1, ledger.GenerateRecurring(Now.AddMonths(1)));

        // An end date before the start date is refused.
        Assert.Equal(ErrorCode.InvalidRecurrence, Code(() => ledger.SaveRecurringRule(rule with { EndDate = rule.StartDate.AddDays(-1) })));
        Assert.Equal(ErrorCode.AmountNotPositive, Code(() => ledger.SaveRecurringRule(rule with { Amount = 0 })));
        Assert.Equal(ErrorCode.CategoryKindMismatch, Code(() => ledger.SaveRecurringRule(rule with { CategoryId = "stipendio" })));
    }

    [Fact]
    public void WhatIsDueTodayIsMadeBeforeNoonAndCountsInTheForecast()
    {
        // LastGenerated is one month after the start, so the next occurrence falls on the
        // morning's day at noon. The morning call still generates it.
        var ledger = new Ledger(recurringRules: [Rent(new DateTime(2026, 3, 25, 12, 0, 0)) with { LastGenerated = new DateTime(2026, 4, 25, 12, 0, 0) }]);
        var morning = new DateTime(2026, 5, 25, 10, 0, 0);
        Assert.Equal(1, ledger.GenerateRecurring(morning));
        var forecast = ledger.Forecast(morning, 3);
        // The generated rent counts as actual and not as upcoming, so it is not counted twice.
        Assert.Equal((700m, 0m), (forecast.Actual.Expenses, forecast.UpcomingRecurring.Expenses));
    }

    [Fact]
    public void CategoryRulesApplyInOrderAndOnImport()
    {
        var ledger = new Ledger([Expense(30, "altre-uscite", note: "ESSELUNGA Milano"), Income(5, "altre-entrate", note: "Rimborso Esselunga"),
            Expense(8, "svago", note: "Esselunga")]);
        var shop = new CategoryRule("esselunga", "spesa");
        var fun = new CategoryRule("milano", "svago");
        ledger.SaveCategoryRule(fun);
        ledger.SaveCategoryRule(shop);
        // Moving shop up by one puts it ahead of fun, even though fun was saved first.
        ledger.MoveCategoryRule(shop.Id, -1);
        Assert.Equal([shop.Id, fun.Id], ledger.CategoryRules.Select(rule => rule.Id));

        // The first rule wins, only onto a category of the movement's kind, and only for what is
        // left in an "other" category.
        Assert.Equal(1, ledger.ApplyCategoryRules());
        // The first movement's note matches both patterns case-insensitively, and shop wins. The
        // income keeps altre-entrate because spesa is an expense category. The third movement is
        // not in an other category.
        Assert.Equal(["spesa", "altre-entrate", "svago"], ledger.Transactions.Select(item => item.CategoryId));
        // Categorized returns the movement with the category of the first matching rule.
        Assert.Equal("spesa", ledger.Categorized(Expense(3, "altre-uscite", note: "esselunga")).CategoryId);

        Assert.Equal(ErrorCode.EmptyPattern, Code(() => ledger.SaveCategoryRule(new CategoryRule("  ", "spesa"))));
        Assert.Equal(ErrorCode.UnknownCategory, Code(() => ledger.SaveCategoryRule(new CategoryRule("x", "nessuna"))));
    }

    [Fact]
    public void UnemploymentStopsTheSalaryAndItsReminder()
    {
        var ledger = new Ledger(recurringRules: [new RecurringRule
        {
            Kind = TransactionKind.Income, Amount = 2000, CategoryId = "stipendio", StartDate = new DateTime(2026, 3, 27, 12, 0, 0),
        }]);
        // Of the salary occurrences before Now, only the first falls before the unemployment
        // period; the later ones fall inside it.
        ledger.SaveUnemploymentPeriod(new UnemploymentPeriod { Start = new DateTime(2026, 4, 1), End = new DateTime(2026, 5, 31) });
        Assert.Equal(1, ledger.GenerateRecurring(Now));
        // The period's end day counts in full, up to the late evening.
        Assert.True(ledger.IsUnemployed(new DateTime(2026, 5, 31, 23, 0, 0)));

        // The reminder is set for day 10 of each month.
        var reminder = new SalaryReminder(isEnabled: true, day: 10);
        // Now is past day 10 and no salary has been recorded this month, so the reminder is due.
        // The income added a day before Now clears it.
        Assert.True(reminder.IsDue(Now, ledger));
        ledger.Add(Income(2000, date: Now.AddDays(-1)));
        Assert.False(reminder.IsDue(Now, ledger));
        Assert.Equal(Now.AddDays(-1), ledger.LastSalary!.Date);
        // Once the salary is paid, the next notice is on day 10 of the following month at 9:00.
        Assert.Equal(new DateTime(2026, 7, 10, 9, 0, 0), reminder.NextNotification(Now, ledger));

        // The upcoming income is the salary occurrence still due later in Now's month.
        Assert.Equal(2000, ledger.Forecast(Now, 3).UpcomingRecurring.Income);
        // An open-ended period starting two days ago makes the person unemployed now. That removes
        // the upcoming salary from the forecast and stops the reminder.
        ledger.SaveUnemploymentPeriod(new UnemploymentPeriod { Start = Now.AddDays(-2) });
        Assert.NotNull(ledger.CurrentUnemployment);
        Assert.Equal(0, ledger.Forecast(Now, 3).UpcomingRecurring.Income);
        Assert.Null(reminder.NextNotification(Now, ledger));
        // A new open period is refused while one is still open. A period lying inside the earlier
        // closed one overlaps it.
        Assert.Equal(ErrorCode.AlreadyUnemployed, Code(() => ledger.SaveUnemploymentPeriod(new UnemploymentPeriod { Start = Now.AddDays(5) })));
        Assert.Equal(ErrorCode.Overlapping, Code(() => ledger.SaveUnemploymentPeriod(new UnemploymentPeriod { Start = new DateTime(2026, 5, 1), End = new DateTime(2026, 5, 2) })));
        Assert.Equal(ErrorCode.EndBeforeStart, Code(() => ledger.SaveUnemploymentPeriod(new UnemploymentPeriod { Start = Now, End = Now.AddDays(-1) })));
    }

    [Fact]
    public void SavedSearchNeedsAName()
    {
        var ledger = new Ledger();
        var search = new SavedSearch(" Pizza ", new TransactionFilter { Text = "pizza" });
        // SaveSearch trims the name.
        ledger.SaveSearch(search);
        Assert.Equal("Pizza", Assert.Single(ledger.SavedSearches).Name);
        ledger.DeleteSearch(search.Id);
        Assert.Empty(ledger.SavedSearches);
        Assert.Equal(ErrorCode.SearchEmptyName, Code(() => ledger.SaveSearch(search with { Name = "" })));
    }

    [Fact]
    public void GoalTakesPaymentsAndWithdrawalsUpToWhatWasSaved()
    {
        var ledger = new Ledger();
        var goal = new SavingsGoal { Name = "Vacanza", Target = 1200, Deadline = Now.AddMonths(5), CreatedAt = Now.AddMonths(-2) };
        ledger.SaveGoal(goal);
        ledger.AddContribution(400, goal.Id, Now.AddMonths(-1), null);
        ledger.AddContribution(-100, goal.Id, Now, "prelievo");
        var saved = ledger.SavingsGoals[0];
        // 400 paid in minus 100 withdrawn leaves 300 saved, 900 still missing from 1200, and a
        // fraction of 0.25.
        Assert.Equal((300m, 900m, 0.25), (saved.Saved, saved.Remaining, saved.Fraction));
        Assert.Equal(150, saved.MonthlyNeeded(Now));
        // 150 a month so far: the 900 missing take six months, past the deadline.
        Assert.Equal(GoalStatus.Behind, saved.Status(Now));
        // Six months later the deadline has passed with the target not reached.
        Assert.Equal(GoalStatus.Overdue, saved.Status(Now.AddMonths(6)));

        // A withdrawal of 301 would take out more than the 300 saved.
        Assert.Equal(ErrorCode.WithdrawalTooLarge, Code(() => ledger.AddContribution(-301, goal.Id, Now, null)));
        Assert.Equal(ErrorCode.ZeroContribution, Code(() => ledger.AddContribution(0, goal.Id, Now, null)));
        Assert.Equal(ErrorCode.GoalNotFound, Code(() => ledger.AddContribution(5, Guid.NewGuid(), Now, null)));
        Assert.Equal(ErrorCode.GoalTargetNotPositive, Code(() => ledger.SaveGoal(goal with { Target = 0 })));
        Assert.Equal(ErrorCode.GoalEmptyName, Code(() => ledger.SaveGoal(goal with { Name = " " })));

        // Deleting the 100 withdrawal brings the saved amount back to 400, and the goal becomes
        // OnTrack.
        ledger.DeleteContribution(saved.Contributions[1].Id, goal.Id);
        Assert.Equal(GoalStatus.OnTrack, ledger.SavingsGoals[0].Status(Now));
    }

    [Fact]
    public void ForecastAddsTheRecurringStillDueAndTheUsualSpending()
    {
        // Two earlier months, with 600 and 300 spent, form the basis. Now's month has 2000 of
        // income and 100 spent so far.
        var ledger = new Ledger([Expense(300, date: new DateTime(2026, 5, 10)), Expense(600, date: new DateTime(2026, 4, 10)),
            Income(2000, date: new DateTime(2026, 6, 1)), Expense(100, date: new DateTime(2026, 6, 2))],
            recurringRules: [Rent(new DateTime(2026, 1, 20, 12, 0, 0)) with { LastGenerated = new DateTime(2026, 5, 20, 12, 0, 0) }]);
        // The rent was last generated the month before, so its occurrence later in Now's month is
        // upcoming, 700.
        var forecast = ledger.Forecast(Now, 3);
        Assert.Equal(new PeriodTotals(2000, 100), forecast.Actual);
        Assert.Equal(new PeriodTotals(0, 700), forecast.UpcomingRecurring);
        // 15 days remain after Now, and the basis is the two months before.
        Assert.Equal((15, 2), (forecast.DaysRemaining, forecast.BasisMonths));
        // 900 over the 61 days of April and May, for the 15 days left.
        Assert.Equal(221.31m, forecast.EstimatedVariableExpenses);
        // 2000 − 100 − 700 − 221.31 = 978.69.
        Assert.Equal(978.69m, forecast.ProjectedBalance);
        // Without earlier months, the days passed of this month are the basis: 100 in 15 days.
        Assert.Equal(100, new Ledger([Expense(100, date: new DateTime(2026, 6, 2))]).Forecast(Now, 3).EstimatedVariableExpenses);
    }
}
