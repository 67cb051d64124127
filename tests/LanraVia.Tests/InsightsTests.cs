/*
 * Exercises the Ledger's loans, assets and net worth, subscription detection, alerts, shared
 * balances and scenario projections. It relies on Now and the Expense and Income helpers from
 * LedgerTests, and asserts both results and the ErrorCode thrown for invalid input.
 */
using static LanraVia.Tests.LedgerTests;

namespace LanraVia.Tests;

public class InsightsTests
{
    /// <summary>
    /// Runs the action, requires a CoreException and returns its code for comparison.
    /// </summary>
    static ErrorCode Code(Action action) => Assert.Throws<CoreException>(action).Code;

    [Fact]
    public void LoanPaysItsInstallmentAndWeighsOnNetWorth()
    {
        var ledger = new Ledger();
        var loan = new Loan { Name = "Auto", Principal = 1200, AnnualRate = 0, Months = 12, FirstPayment = new DateTime(2026, 1, 5, 12, 0, 0), CategoryId = "trasporti" };
        ledger.SaveLoan(loan, createRecurring: true);
        var rule = Assert.Single(ledger.RecurringRules);
        // 1200 over 12 months at zero rate gives 100 per installment, and the loan records the id
        // of the rule it created.
        Assert.Equal((100m, rule.Id), (rule.Amount, ledger.Loans[0].RecurringRuleId));
        Assert.Equal(6, ledger.GenerateRecurring(Now));

        var house = new Asset(name: "Casa");
        ledger.SaveAsset(house);
        ledger.AddValuation(50_000, house.Id, new DateTime(2026, 1, 1));
        ledger.AddValuation(52_000, house.Id, new DateTime(2026, 5, 1));
        // 600 paid from the main account, 600 still owed, the house at its latest value.
        Assert.Equal(new NetWorth(-600, 52_000, 600), ledger.NetWorthAt(Now));
        // A file with the valuations out of date order still reads the latest as the current value.
        var stored = J.Obj(("id", J.Id(house.Id)), ("name", J.Str("Casa")), ("valuations", J.Arr(ledger.Assets[0].Valuations.Reverse(), item => item.ToJson())));
        // The valuations are written newest first, yet the current value is still the latest one.
        Assert.Equal(52_000, Asset.FromJson(stored).CurrentValue);
        var trend = ledger.NetWorthTrend(3, Now);
        // Three points: the last tick of April, the last tick of May, then Now itself.
        Assert.Equal([new DateTime(2026, 4, 30).AddDays(1).AddTicks(-1), new DateTime(2026, 5, 31).AddDays(1).AddTicks(-1), Now], trend.Select(point => point.Date));
        // At the end of April the house is still at 50,000 and four installments are paid, so 400
        // has left the account and 800 is still owed.
        Assert.Equal(50_000 - 400 - 800, trend[0].Value.Total);

        Assert.Equal(ErrorCode.InvalidLoan, Code(() => ledger.SaveLoan(loan with { Months = 0 }, false)));
        Assert.Equal(ErrorCode.NegativeValue, Code(() => ledger.AddValuation(-1, house.Id, Now)));
        Assert.Equal(ErrorCode.WealthEmptyName, Code(() => ledger.SaveAsset(house with { Name = "" })));
    }

    [Fact]
    public void LoanDeletedTakesItsInstallmentRuleAndTheMovementsStay()
    {
        var ledger = new Ledger();
        var loan = new Loan { Name = "Mutuo", Principal = 1200, Months = 12, FirstPayment = new DateTime(2026, 1, 5, 12, 0, 0), CategoryId = "casa" };
        ledger.SaveLoan(loan, createRecurring: true);
        ledger.GenerateRecurring(Now);
        ledger.DeleteLoan(loan.Id);
        Assert.Empty(ledger.RecurringRules);
        Assert.Equal(0, ledger.GenerateRecurring(Now.AddMonths(2)));
        // Deleting the loan removes its rule, so later generation adds nothing, but the six
        // installments already made remain.
        Assert.Equal(6, ledger.Transactions.Count);
    }

    [Fact]
    public void LinkedInstallmentFollowsTheLoanOnEverySave()
    {
        var ledger = new Ledger();
        var loan = new Loan { Name = "Auto", Principal = 1200, Months = 12, FirstPayment = new DateTime(2026, 1, 5, 12, 0, 0), CategoryId = "trasporti" };
        ledger.SaveLoan(loan, createRecurring: true);
        ledger.SaveLoan(ledger.Loans[0] with { Principal = 2400 }, createRecurring: false);
        // Even with createRecurring false, the linked rule follows the loan: 2400 / 12 = 200.
        Assert.Equal(200, Assert.Single(ledger.RecurringRules).Amount);
    }

    [Fact]
    public void WhatIsDatedTodayCountsBeforeNoon()
    {
        var history = Enumerable.Range(1, 3).Select(back => Expense(20, "ristoranti", Now.AddMonths(-back))).ToList();
        var bill = Expense(300, "ristoranti", Now);
        var house = new Asset(name: "Casa", valuations: [new Valuation(Now.AddMonths(-2), 50_000), new Valuation(Now, 52_000)]);
        var ledger = new Ledger([.. history, bill], assets: [house]);
        var morning = Now.AddHours(-2);
        // Two hours before Now, the movements and the valuation dated Now already count: -60 - 300
        // = -360, and the house is at 52,000.
        Assert.Equal(new NetWorth(-360, 52_000, 0), ledger.NetWorthAt(morning));
        // With only UnusualSpending enabled, the single alert points at the 300 bill.
        var alert = Assert.Single(ledger.Alerts(morning, new AlertSettings { Enabled = new HashSet<AlertKind> { AlertKind.UnusualSpending } }));
        Assert.Equal([bill.Id], alert.TransactionIds);
    }

    [Fact]
    public void SubscriptionIsFoundMadeRecurringOrIgnored()
    {
        var months = Enumerable.Range(0, 4).Select(back => Expense(12.99m, "svago", Now.AddMonths(-back).AddDays(-3), "Netflix")).ToList();
        // The Coop charges vary in amount, so they do not form a second subscription.
        var ledger = new Ledger([.. months, Expense(30, "spesa", Now.AddDays(-40), "Coop"), Expense(80, "spesa", Now.AddDays(-10), "Coop"),
            Expense(31, "spesa", Now.AddDays(-70), "Coop")]);
        var found = Assert.Single(ledger.DetectSubscriptions(Now));
        // The id is the lower-cased note, and four monthly charges are found.
        Assert.Equal(("netflix", Frequency.Monthly, 4), (found.Id, found.Frequency, found.Occurrences));
        Assert.Equal(Now.AddDays(-3).AddMonths(1), found.NextExpected);
        // Two charges missed: it has ended.
        Assert.Empty(ledger.DetectSubscriptions(Now.AddMonths(3)));

        // The clone takes the ignore, so the original ledger's detection is untouched.
        var ignored = ledger.Clone();
        ignored.IgnoreSubscription(found.Id);
        Assert.Empty(ignored.DetectSubscriptions(Now));
        ignored.RestoreIgnoredSubscriptions();
        Assert.Single(ignored.DetectSubscriptions(Now));

        Assert.False(found.IsRecurring);
        ledger.MakeRecurring(found);
        Assert.True(Assert.Single(ledger.DetectSubscriptions(Now)).IsRecurring);
        Assert.Equal(0, ledger.GenerateRecurring(Now));
        // The rule from MakeRecurring has nothing due at Now and one movement due at the next
        // expected date.
        Assert.Equal(1, ledger.GenerateRecurring(found.NextExpected));

        // A yearly one shows with two charges.
        var yearly = new Ledger([Expense(60, "svago", Now.AddYears(-1), "Dominio web"), Expense(62, "svago", Now.AddDays(-2), "Dominio web")]);
        Assert.Equal(Frequency.Yearly, Assert.Single(yearly.DetectSubscriptions(Now)).Frequency);
    }

    [Fact]
    public void EachAlertKindIsRaisedOnlyWhenEnabledAndNotDismissed()
    {
        var history = Enumerable.Range(1, 3).Select(back => Expense(20, "svago", Now.AddMonths(-back))).ToList();
        var spike = Expense(200, "svago", Now.AddDays(-1));
        var twice = Expense(15, "spesa", Now.AddDays(-2), "Coop");
        var ledger = new Ledger([.. history, spike, twice, twice with { Id = Guid.NewGuid(), Date = Now.AddDays(-2).AddHours(3) }],
            accounts: [Account.Main with { LowBalanceThreshold = 50 }]);
        var alerts = ledger.Alerts(Now, new AlertSettings());
        // The default settings raise these four kinds in this order; the duplicate is the same
        // Coop charge three hours apart.
        Assert.Equal([AlertKind.UnusualSpending, AlertKind.PossibleDuplicate, AlertKind.LowBalance, AlertKind.NegativeForecast], alerts.Select(alert => alert.Kind));
        Assert.Equal([spike.Id], alerts[0].TransactionIds);
        Assert.Equal("previsione-negativa-2026-06", alerts[3].Id);

        ledger.DismissAlert(alerts[0].Id);
        var remaining = ledger.Alerts(Now, new AlertSettings { Enabled = new HashSet<AlertKind> { AlertKind.UnusualSpending, AlertKind.LowBalance } });
        // The dismissed spending alert stays gone, and kinds not enabled are not raised.
        Assert.Equal([AlertKind.LowBalance], remaining.Select(alert => alert.Kind));
    }

    [Fact]
    public void SharedBalanceCountsEntriesAndSplitExpenses()
    {
        var ledger = new Ledger();
        var marco = ledger.AddPerson("Marco");
        ledger.Add(Expense(90, "ristoranti", Now.AddDays(-5), "Cena") with { Shares = Ledger.EqualShares(90, [marco.Id]) });
        ledger.AddSharedEntry(new SharedEntry { PersonId = marco.Id, Kind = SharedEntryKind.PaymentReceived, Amount = 20, Date = Now.AddDays(-3) });
        ledger.AddSharedEntry(new SharedEntry { PersonId = marco.Id, Kind = SharedEntryKind.TheyPaidForMe, Amount = 10, Date = Now.AddDays(-2) });
        ledger.AddSharedEntry(new SharedEntry { PersonId = marco.Id, Kind = SharedEntryKind.PaymentMade, Amount = 5, Date = Now.AddDays(-1) });

        Assert.Equal(45 - 20 - 10 + 5, ledger.SharedBalance(marco.Id));
        // History is newest first, with each entry's signed effect on the balance.
        Assert.Equal([5m, -10m, -20m, 45m], ledger.SharedHistory(marco.Id).Select(item => item.Effect));
        Assert.Equal("Cena", ledger.SharedHistory(marco.Id)[^1].Description);

        // " marco" clashes with "Marco", so the name check trims and ignores case.
        Assert.Equal(ErrorCode.SharedDuplicateName, Code(() => ledger.AddPerson(" marco")));
        Assert.Equal(ErrorCode.SharedEmptyName, Code(() => ledger.AddPerson("")));
        Assert.Equal(ErrorCode.SharedAmountNotPositive, Code(() => ledger.AddSharedEntry(new SharedEntry { PersonId = marco.Id, Amount = 0 })));
        Assert.Equal(ErrorCode.UnknownPerson, Code(() => ledger.AddSharedEntry(new SharedEntry { PersonId = Guid.NewGuid(), Amount = 1 })));

        ledger.DeletePerson(marco.Id);
        // Deleting the person removes the shares from the expense and deletes their entries.
        Assert.Empty(ledger.Transactions[0].Shares);
        Assert.Empty(ledger.SharedEntries);
    }

    [Fact]
    public void ScenarioChangesTheProjectionAndTheGoals()
    {
        var months = Enumerable.Range(1, 3).SelectMany(back => new[]
        {
            Income(2000, date: Now.AddMonths(-back)), Expense(1000, "casa", Now.AddMonths(-back)), Expense(500, "svago", Now.AddMonths(-back)),
        });
        var goal = new SavingsGoal { Name = "Auto", Target = 3000, CreatedAt = Now.AddMonths(-1), Contributions = [new Contribution(Now, 100)] };
        var ledger = new Ledger(months, savingsGoals: [goal]);

        var result = ledger.Simulate([new ScenarioAdjustment(new ScenarioChange.CategoryChange("svago", -0.5)),
            new ScenarioAdjustment(new ScenarioChange.IncomeChange(0.1)), new ScenarioAdjustment(new ScenarioChange.MonthlyExpense(50))], Now, 3);
        // Baseline 2000 - 1500 = 500; svago halves to 250 and income rises 10% to 2200; expenses
        // are 1000 + 250 + 50 = 1300, leaving 900 saved.
        Assert.Equal((500m, 2200m, 1300m, 900m, 3), (result.BaselineSavings, result.ScenarioIncome, result.ScenarioExpenses, result.ScenarioSavings, result.BasisMonths));
        Assert.Equal(new ProjectionPoint(new DateTime(2026, 7, 1), 500, 900), result.Projection[0]);
        // The projection is cumulative, so the twelfth point is 12 × 900.
        Assert.Equal(12 * 900, result.Projection[^1].Scenario);
        // 100 a month so far: 29 months; with 400 more a month, 6.
        var impact = Assert.Single(result.Goals);
        // 2900 is still missing: at 100 a month that is 29 months, and at 500 a month 5.8, rounded
        // up to 6.
        Assert.Equal((Now.Date.AddMonths(29), Now.Date.AddMonths(6)), (impact.BaselineDate, impact.ScenarioDate));

        // An empty ledger has no months to base a scenario on.
        Assert.Equal(0, new Ledger().Simulate([], Now, 3).BasisMonths);
    }
}
