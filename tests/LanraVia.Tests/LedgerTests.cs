/*
 * Drives Ledger through the operations a view model relies on: adding, editing and deleting
 * movements, transfers between accounts, and shares owed by people, plus the ErrorCode each
 * rejected change reports. Further tests cover monthly totals and category breakdowns that leave
 * transfers out, and budgets limited to expense categories. Others cover custom categories and
 * accounts with their cascading deletes, text search over note, category and formatted amount, and
 * imports that turn a matching movement on another account into a transfer. Now and the Expense
 * and Income builders are shared with other test classes through using static.
 */
namespace LanraVia.Tests;

/// <summary>The Ledger as LedgerViewModel uses it: clone, edit, read.</summary>
public class LedgerTests
{
    /// <summary>
    /// A fixed reference instant is used as the default date, so month intervals and trends never
    /// depend on the clock.
    /// </summary>
    internal static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0);

    /// <summary>
    /// Builds an expense on the main account, dated Now unless given. Each call yields a
    /// transaction with its own Id, which is why Update(Expense(5)) below finds nothing.
    /// </summary>
    internal static Transaction Expense(decimal amount, string category = "spesa", DateTime? date = null, string note = "", string account = Account.MainId) =>
        new() { Kind = TransactionKind.Expense, Amount = amount, CategoryId = category, Date = date ?? Now, Note = note, AccountId = account };

    /// <summary>
    /// Reuses Expense and changes only the kind, so every other default is the same as for an
    /// expense.
    /// </summary>
    internal static Transaction Income(decimal amount, string category = "stipendio", DateTime? date = null, string note = "", string account = Account.MainId) =>
        Expense(amount, category, date, note, account) with { Kind = TransactionKind.Income };

    /// <summary>
    /// Runs the action, requires a CoreException and returns its code so the test can compare it.
    /// </summary>
    static ErrorCode Code(Action action) => Assert.Throws<CoreException>(action).Code;

    [Fact]
    public void MovementsAreAddedEditedAndDeletedWithTransfersAndShares()
    {
        var ledger = new Ledger();
        var card = ledger.AddAccount("Carta", "creditcard", 100);
        var giulia = ledger.AddPerson("Giulia");
        // EqualShares builds the people's shares of the 60 from the given list of person ids.
        var dinner = Expense(60, "ristoranti") with { Shares = Ledger.EqualShares(60, [giulia.Id]) };
        ledger.Add(dinner);
        ledger.Add(Income(1000));
        // A giroconto expense with a destination is a transfer, moving 200 from the main account
        // to the card.
        ledger.Add(Expense(200, "giroconto") with { TransferToAccountId = card.Id });

        // Edits go to a clone, so the original ledger still reports the dinner at 60 afterwards.
        var edited = ledger.Clone();
        edited.Update(dinner with { Amount = 80, Shares = [new PersonShare(giulia.Id, 40)] });
        Assert.Equal(60, ledger.FindTransaction(dinner.Id)!.Amount);

        // Income is 1000 and expenses are 80. The 200 transfer counts in neither total.
        Assert.Equal(new PeriodTotals(1000, 80), edited.Totals(Cal.MonthInterval(Now)));
        // The main account holds 1000 − 80 − 200 = 720. The card holds its opening 100 plus the
        // 200 it received, which is 300.
        Assert.Equal(720, edited.Balances()[Account.MainId]);
        Assert.Equal(300, edited.Balances()[card.Id]);
        // The shared balance equals the 40 share set in the edit.
        Assert.Equal(40, edited.SharedBalance(giulia.Id));

        edited.Delete(dinner.Id);
        Assert.Null(edited.FindTransaction(dinner.Id));
        // The card sees only the transfer that reached it.
        Assert.True(Assert.Single(edited.Filtered(card.Id).Transactions).IsTransfer);
    }

    [Fact]
    public void MovementsThatBreakTheRulesAreRefused()
    {
        var ledger = new Ledger();
        var card = ledger.AddAccount("Carta", "creditcard", 0);
        var giulia = ledger.AddPerson("Giulia");
        var saved = Expense(10);
        ledger.Add(saved);

        // Every refused call leaves the ledger unchanged, as the single transaction counted at the
        // end shows.
        Assert.Equal(ErrorCode.AmountNotPositive, Code(() => ledger.Add(Expense(0))));
        Assert.Equal(ErrorCode.UnknownCategory, Code(() => ledger.Add(Expense(5, "nessuna"))));
        Assert.Equal(ErrorCode.CategoryKindMismatch, Code(() => ledger.Add(Expense(5, "stipendio"))));
        Assert.Equal(ErrorCode.DuplicateId, Code(() => ledger.Add(saved)));
        Assert.Equal(ErrorCode.NotFound, Code(() => ledger.Update(Expense(5))));
        Assert.Equal(ErrorCode.UnknownAccount, Code(() => ledger.Add(Expense(5, account: "altro"))));
        // A transfer to its own account and a giroconto with no destination are refused with
        // different codes.
        Assert.Equal(ErrorCode.TransferToSameAccount, Code(() => ledger.Add(Expense(5, "giroconto") with { TransferToAccountId = Account.MainId })));
        Assert.Equal(ErrorCode.TransferWithoutDestination, Code(() => ledger.Add(Expense(5, "giroconto"))));
        Assert.Equal(ErrorCode.SharesOnlyOnExpenses, Code(() => ledger.Add(Income(5) with { Shares = [new PersonShare(giulia.Id, 1)] })));
        // A share of 6 is more than the 5 expense it belongs to.
        Assert.Equal(ErrorCode.SharesTooLarge, Code(() => ledger.Add(Expense(5) with { Shares = [new PersonShare(giulia.Id, 6)] })));
        Assert.Equal(ErrorCode.UnknownPerson, Code(() => ledger.Add(Expense(5) with { Shares = [new PersonShare(Guid.NewGuid(), 1)] })));
        Assert.Single(ledger.Transactions);
        // An unknown destination account is reported with the same code as an unknown source
        // account.
        Assert.Equal(ErrorCode.UnknownAccount, Code(() => ledger.Add(Expense(5, "giroconto") with { TransferToAccountId = "altro" })));
        Assert.NotNull(card);
    }

    [Fact]
    public void MonthTotalsCategoriesAndTrendLeaveTransfersOut()
    {
        // Now's month has a 30 and a 10 expense, 100 of income and a 500 transfer to risparmi. The
        // month before has one 50 expense.
        var ledger = new Ledger([Expense(30, "spesa"), Expense(10, "svago"), Income(100), Expense(50, "spesa", Now.AddMonths(-1)),
            Expense(500, "giroconto") with { TransferToAccountId = "risparmi" }], accounts: [new Account("risparmi", "Risparmi", "banknote", 0, null)]);
        var categories = ledger.ExpensesByCategory(Cal.MonthInterval(Now));
        Assert.Equal(["spesa", "svago"], categories.Select(item => item.Id));
        // 0.75 is 30 out of the month's 40 of expenses, which shows the 500 transfer is left out.
        Assert.Equal(0.75, categories[0].Share);
        // With room for one slice only, the pie gathers everything in "others".
        var slice = Assert.Single(categories.Slices(1));
        // The single slice sums both categories: 30 + 10 = 40.
        Assert.Equal((true, 2, 40m, "Altre 2 categorie"), (slice.IsOthers, slice.OthersCount, slice.Total, slice.Name));

        // Twelve months, oldest first, ending with Now's month.
        var trend = ledger.MonthlyTotals(12, Now);
        Assert.Equal(12, trend.Count);
        // Now's month has income 100 and expenses 40, with the transfer left out. The month before
        // has only the 50 expense.
        Assert.Equal(new MonthTotals(new DateTime(2026, 6, 1), 100, 40), trend[^1]);
        Assert.Equal(new MonthTotals(new DateTime(2026, 5, 1), 0, 50), trend[^2]);
        Assert.Equal(new DateTime(2025, 7, 1), trend[0].Month);
    }

    [Fact]
    public void BudgetsGoOnExpenseCategoriesOnly()
    {
        var ledger = new Ledger([Expense(90, "svago"), Expense(10, "spesa")]);
        ledger.SetBudget(80, "svago");
        ledger.SetBudget(100, "spesa");
        // svago spends 90 against 80 and is Over, while spesa spends 10 against 100 and is
        // OnTrack. The statuses list spesa first, which is not the order the budgets were set in.
        Assert.Equal([BudgetLevel.OnTrack, BudgetLevel.Over], ledger.BudgetStatuses(Cal.MonthInterval(Now)).Select(item => item.Level));
        // Passing null removes the budget, whereas a zero amount is refused further down.
        ledger.SetBudget(null, "spesa");
        Assert.Single(ledger.Budgets);
        Assert.Equal(ErrorCode.BudgetOnlyForExpenses, Code(() => ledger.SetBudget(100, "stipendio")));
        Assert.Equal(ErrorCode.AmountNotPositive, Code(() => ledger.SetBudget(0, "svago")));
    }

    [Fact]
    public void CustomCategoriesAreAddedRenamedAndDeleted()
    {
        var ledger = new Ledger();
        // The name is trimmed before it is stored.
        var pets = ledger.AddCategory("  Animali ", "pawprint", TransactionKind.Expense);
        Assert.Equal("Animali", pets.Name);
        Assert.Contains(ledger.CategoriesFor(TransactionKind.Expense), item => item.Id == pets.Id);
        ledger.Add(Expense(20, pets.Id));
        ledger.SetBudget(50, pets.Id);

        ledger.UpdateCategory(pets.Id, "Cani", "pawprint");
        Assert.Equal("Cani", ledger.Category(pets.Id)!.Name);
        // Deleting a custom category moves its movements to altre-uscite and drops its budget.
        ledger.DeleteCategory(pets.Id);
        Assert.Equal("altre-uscite", ledger.Transactions[0].CategoryId);
        Assert.Empty(ledger.Budgets);

        // Duplicate names are found case-insensitively, and default categories count too.
        Assert.Equal(ErrorCode.CategoryDuplicateName, Code(() => ledger.AddCategory("spesa ALIMENTARE", "cart", TransactionKind.Expense)));
        Assert.Equal(ErrorCode.CategoryEmptyName, Code(() => ledger.AddCategory(" ", "cart", TransactionKind.Expense)));
        // A 41-character name is refused as too long.
        Assert.Equal(ErrorCode.CategoryNameTooLong, Code(() => ledger.AddCategory(new string('a', 41), "cart", TransactionKind.Expense)));
        Assert.Equal(ErrorCode.CategoryNotCustom, Code(() => ledger.DeleteCategory("spesa")));
    }

    [Fact]
    public void DeletingAnAccountMovesItsMovementsToTheMainOne()
    {
        var ledger = new Ledger();
        var card = ledger.AddAccount("Carta", "creditcard", 0);
        ledger.UpdateAccount(card.Id, "Carta blu", "creditcard", 10, 5);
        Assert.Equal(new Account(card.Id, "Carta blu", "creditcard", 10, 5), ledger.FindAccount(card.Id));
        ledger.Add(Expense(20, account: card.Id));
        ledger.Add(Expense(100, "giroconto") with { TransferToAccountId = card.Id });
        // The count includes the transfer into the card, not only the expense drawn on it.
        Assert.Equal(2, ledger.TransactionCountInAccount(card.Id));

        // After the delete, a single movement remains, and it is on the main account.
        ledger.DeleteAccount(card.Id);
        Assert.Equal(Account.MainId, Assert.Single(ledger.Transactions).AccountId);
        Assert.Equal(ErrorCode.MainAccount, Code(() => ledger.DeleteAccount(Account.MainId)));
        // Account names are compared case-insensitively.
        Assert.Equal(ErrorCode.DuplicateAccount, Code(() => ledger.AddAccount(ledger.Accounts[0].Name.ToUpperInvariant(), "car", 0)));
        Assert.Equal(ErrorCode.AccountEmptyName, Code(() => ledger.AddAccount("", "car", 0)));
    }

    [Fact]
    public void SearchMatchesNoteCategoryAndAmountWithinThePeriod()
    {
        var pizza = Expense(12.5m, "ristoranti", note: "Pizzeria");
        var old = Expense(12.5m, "ristoranti", Now.AddYears(-2), "Pizzeria");
        var ledger = new Ledger([pizza, old, Expense(40, "spesa", note: "Esselunga")]);
        // Text matches the note case-insensitively. With no period set, the search spans all
        // dates, including the movement from two years back.
        Assert.Equal([pizza.Id, old.Id], ledger.Search(new TransactionFilter { Text = "pizz" }, Now).Select(item => item.Id));
        // "12,50" matches the 12.5 amount written with a comma decimal. ThisYear drops the
        // two-year-old movement.
        Assert.Equal([pizza.Id], ledger.Search(new TransactionFilter { Text = "12,50", Period = FilterPeriod.ThisYear }, Now).Select(item => item.Id));
        // Matching the category id finds both restaurant movements.
        Assert.Equal(2, ledger.Search(new TransactionFilter { Text = "ristoranti" }, Now).Count);
    }

    [Fact]
    public void ImportTurnsMatchingMovementsOfAnotherAccountIntoTransfers()
    {
        var ledger = new Ledger(accounts: [new Account("carta", "Carta", "creditcard", 0, null)]);
        var topUp = Income(300, "altre-entrate", account: "carta");
        ledger.Add(topUp);
        // Three imports: a 300 expense that mirrors the 300 top-up on carta, a 25 expense, and a
        // zero expense that cannot be added.
        var result = ledger.ImportTransactions([Expense(300, "altre-uscite"), Expense(25, "spesa"), Expense(0, "spesa")], detectTransfers: true);

        // There is one of each outcome: the 25 is added, the 300 becomes a transfer, and the zero
        // amount is refused.
        Assert.Equal(new Ledger.ImportResult(1, 1, 1), result);
        // The existing top-up itself becomes the transfer. It keeps its Id but turns into an
        // expense from main to carta.
        var transfer = ledger.FindTransaction(topUp.Id)!;
        Assert.Equal((Account.MainId, "carta", TransactionKind.Expense), (transfer.AccountId, transfer.TransferToAccountId, transfer.Kind));
        // Only two movements remain, because the transfer took the place of the imported 300
        // instead of adding to it.
        Assert.Equal(2, ledger.Transactions.Count);
        // With detection off, an expense and an income of 300 on the same account are both added.
        Assert.Equal(2, new Ledger().ImportTransactions([Expense(300), Income(300, account: Account.MainId)], false).Added);
    }
}
