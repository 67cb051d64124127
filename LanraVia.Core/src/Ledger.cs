namespace LanraVia.Core;

/// <summary>
/// The whole ledger in memory: movements, categories, budgets, accounts and everything planned
/// around them. The app clones it, edits the clone and swaps it in, so every edit either
/// completes or throws a <see cref="CoreException"/> before it changes anything it checks.
/// </summary>
public sealed partial class Ledger
{
    private List<Transaction> transactions;
    private readonly List<TransactionCategory> customCategories;
    private readonly Dictionary<string, decimal> budgets;
    private readonly List<Account> accounts;
    private readonly List<RecurringRule> recurringRules;
    private readonly List<CategoryRule> categoryRules;
    private readonly List<UnemploymentPeriod> unemploymentPeriods;
    private readonly List<SavedSearch> savedSearches;
    private readonly List<SavingsGoal> savingsGoals;
    private readonly List<Loan> loans;
    private readonly List<Asset> assets;
    private readonly HashSet<string> ignoredSubscriptions;
    private readonly HashSet<string> dismissedAlerts;
    private readonly List<Person> people;
    private readonly List<SharedEntry> sharedEntries;

    /// <summary>The result of <see cref="ImportTransactions"/>.</summary>
    /// <param name="Added">Rows added as new movements.</param>
    /// <param name="Transfers">Rows that turned a movement of another account into a transfer.</param>
    /// <param name="Skipped">Rows refused by the ledger's checks.</param>
    public sealed record ImportResult(int Added, int Transfers, int Skipped);

    public Ledger(IEnumerable<Transaction>? transactions = null,
                  IEnumerable<TransactionCategory>? customCategories = null,
                  IEnumerable<KeyValuePair<string, decimal>>? budgets = null,
                  IEnumerable<Account>? accounts = null,
                  IEnumerable<RecurringRule>? recurringRules = null,
                  IEnumerable<CategoryRule>? categoryRules = null,
                  IEnumerable<UnemploymentPeriod>? unemploymentPeriods = null,
                  IEnumerable<SavedSearch>? savedSearches = null,
                  IEnumerable<SavingsGoal>? savingsGoals = null,
                  IEnumerable<Loan>? loans = null,
                  IEnumerable<Asset>? assets = null,
                  IEnumerable<string>? ignoredSubscriptions = null,
                  IEnumerable<string>? dismissedAlerts = null,
                  IEnumerable<Person>? people = null,
                  IEnumerable<SharedEntry>? sharedEntries = null)
    {
        this.transactions = [.. transactions ?? []];
        this.customCategories = [.. customCategories ?? []];
        this.budgets = new Dictionary<string, decimal>(budgets ?? []);
        this.accounts = [.. accounts ?? []];
        // The main account is always there, first.
        if (!this.accounts.Any(account => account.IsMain)) this.accounts.Insert(0, Account.Main);
        this.recurringRules = [.. recurringRules ?? []];
        this.categoryRules = [.. categoryRules ?? []];
        this.unemploymentPeriods = [.. unemploymentPeriods ?? []];
        this.savedSearches = [.. savedSearches ?? []];
        this.savingsGoals = [.. savingsGoals ?? []];
        this.loans = [.. loans ?? []];
        this.assets = [.. assets ?? []];
        this.ignoredSubscriptions = new HashSet<string>(ignoredSubscriptions ?? [], StringComparer.Ordinal);
        this.dismissedAlerts = new HashSet<string>(dismissedAlerts ?? [], StringComparer.Ordinal);
        this.people = [.. people ?? []];
        this.sharedEntries = [.. sharedEntries ?? []];
    }

    public IReadOnlyList<Transaction> Transactions => transactions;
    public IReadOnlyList<TransactionCategory> CustomCategories => customCategories;
    public IReadOnlyDictionary<string, decimal> Budgets => budgets;
    public IReadOnlyList<Account> Accounts => accounts;
    public IReadOnlyList<RecurringRule> RecurringRules => recurringRules;
    public IReadOnlyList<CategoryRule> CategoryRules => categoryRules;
    public IReadOnlyList<UnemploymentPeriod> UnemploymentPeriods => unemploymentPeriods;
    public IReadOnlyList<SavedSearch> SavedSearches => savedSearches;
    public IReadOnlyList<SavingsGoal> SavingsGoals => savingsGoals;
    public IReadOnlyList<Loan> Loans => loans;
    public IReadOnlyList<Asset> Assets => assets;
    public IReadOnlySet<string> IgnoredSubscriptions => ignoredSubscriptions;
    public IReadOnlySet<string> DismissedAlerts => dismissedAlerts;
    public IReadOnlyList<Person> People => people;
    public IReadOnlyList<SharedEntry> SharedEntries => sharedEntries;

    /// <summary>A copy to edit; the items are immutable records, so the lists are all that is copied.</summary>
    public Ledger Clone() => new(transactions, customCategories, budgets, accounts, recurringRules, categoryRules,
        unemploymentPeriods, savedSearches, savingsGoals, loans, assets, ignoredSubscriptions, dismissedAlerts,
        people, sharedEntries);

    /// <summary>
    /// The ledger as one account sees it: its movements (transfers in and out included) and its
    /// recurring rules; null keeps everything.
    /// </summary>
    public Ledger Filtered(string? accountId)
    {
        if (accountId is null) return this;
        bool Touches(string from, string? to) => from == accountId || to == accountId;
        return new(transactions.Where(item => Touches(item.AccountId, item.TransferToAccountId)), customCategories,
            budgets, accounts, recurringRules.Where(rule => Touches(rule.AccountId, rule.TransferToAccountId)),
            categoryRules, unemploymentPeriods, savedSearches, savingsGoals, loans, assets, ignoredSubscriptions,
            dismissedAlerts, people, sharedEntries);
    }

    // ---- movements ----

    public Transaction? FindTransaction(Guid id) => transactions.Find(item => item.Id == id);

    public void Add(Transaction transaction)
    {
        Validate(transaction);
        if (FindTransaction(transaction.Id) is not null) throw CoreException.Of(ErrorCode.DuplicateId);
        transactions.Add(transaction);
    }

    public void Update(Transaction transaction)
    {
        var index = transactions.FindIndex(item => item.Id == transaction.Id);
        if (index < 0) throw CoreException.Of(ErrorCode.NotFound);
        Validate(transaction);
        transactions[index] = transaction;
    }

    /// <summary>Removes the movement; an id already gone is nothing to do.</summary>
    public void Delete(Guid id) => transactions.RemoveAll(item => item.Id == id);

    public void ReplaceTransactions(IEnumerable<Transaction> items) => transactions = [.. items];

    /// <summary>The checks a movement passes before it enters the ledger.</summary>
    private void Validate(Transaction transaction)
    {
        if (transaction.Amount <= 0) throw CoreException.Of(ErrorCode.AmountNotPositive);
        CheckAccounts(transaction.AccountId, transaction.TransferToAccountId, transaction.CategoryId);
        if (!transaction.IsTransfer) CheckCategory(transaction.CategoryId, transaction.Kind);
        if (transaction.Shares.Count == 0) return;
        if (transaction.IsTransfer || transaction.Kind != TransactionKind.Expense) throw CoreException.Of(ErrorCode.SharesOnlyOnExpenses);
        if (transaction.Shares.Any(share => share.Amount <= 0)) throw CoreException.Of(ErrorCode.SharedAmountNotPositive);
        if (transaction.Shares.Any(share => !people.Exists(person => person.Id == share.PersonId))) throw CoreException.Of(ErrorCode.UnknownPerson);
        if (transaction.Shares.Sum(share => share.Amount) > transaction.Amount) throw CoreException.Of(ErrorCode.SharesTooLarge);
    }

    /// <summary>The account, and for a transfer its destination, must exist and differ.</summary>
    private void CheckAccounts(string accountId, string? transferTo, string categoryId)
    {
        if (FindAccount(accountId) is null) throw CoreException.Of(ErrorCode.UnknownAccount);
        if (transferTo is null)
        {
            // A movement in the transfer category with no destination is a transfer left half made.
            if (categoryId == TransactionCategory.TransferId) throw CoreException.Of(ErrorCode.TransferWithoutDestination);
            return;
        }
        if (transferTo.Length == 0) throw CoreException.Of(ErrorCode.TransferWithoutDestination);
        if (transferTo == accountId) throw CoreException.Of(ErrorCode.TransferToSameAccount);
        if (FindAccount(transferTo) is null) throw CoreException.Of(ErrorCode.UnknownAccount);
    }

    private void CheckCategory(string categoryId, TransactionKind kind)
    {
        var category = Categories.FirstOrDefault(item => item.Id == categoryId)
            ?? throw CoreException.Of(ErrorCode.UnknownCategory, categoryId);
        if (category.Kind != kind) throw CoreException.Of(ErrorCode.CategoryKindMismatch);
    }

    /// <summary>An amount split equally between the people and me: the people's shares, in cents rounded down.</summary>
    public static IReadOnlyList<PersonShare> EqualShares(decimal amount, IReadOnlyList<Guid> people) =>
        people.Select(person => new PersonShare(person, Dec.CentsDown(amount / (people.Count + 1)))).ToList();

    // ---- readings ----

    /// <summary>The movements in the interval, newest first.</summary>
    public IReadOnlyList<Transaction> TransactionsIn(DateInterval interval) =>
        transactions.Where(item => interval.Includes(item.Date)).OrderByDescending(item => item.Date).ToList();

    /// <summary>Income and expenses of the interval; transfers don't count.</summary>
    public PeriodTotals Totals(DateInterval interval)
    {
        decimal income = 0, expenses = 0;
        foreach (var item in transactions)
        {
            if (!item.CountsInTotals || !interval.Includes(item.Date)) continue;
            if (item.Kind == TransactionKind.Income) income += item.Amount;
            else expenses += item.Amount;
        }
        return new PeriodTotals(income, expenses);
    }

    /// <summary>The expenses of the interval by category, largest first.</summary>
    public IReadOnlyList<CategoryTotal> ExpensesByCategory(DateInterval interval)
    {
        var totals = transactions
            .Where(item => item.CountsInTotals && item.Kind == TransactionKind.Expense && interval.Includes(item.Date))
            .GroupBy(item => item.CategoryId)
            .Select(group => (Id: group.Key, Total: group.Sum(item => item.Amount)))
            .OrderByDescending(item => item.Total).ToList();
        var sum = totals.Sum(item => item.Total);
        return totals.Select(item => new CategoryTotal(
            Category(item.Id) ?? new TransactionCategory(item.Id, item.Id, "tag", TransactionKind.Expense),
            item.Total, sum > 0 ? Dec.ToDouble(item.Total / sum) : 0)).ToList();
    }

    /// <summary>The totals of <paramref name="months"/> months ending with <paramref name="lastMonth"/>, oldest first.</summary>
    public IReadOnlyList<MonthTotals> MonthlyTotals(int months, DateTime lastMonth)
    {
        var last = Cal.StartOfMonth(lastMonth);
        return Enumerable.Range(0, months).Select(index =>
        {
            var month = last.AddMonths(index - months + 1);
            var totals = Totals(Cal.MonthInterval(month));
            return new MonthTotals(month, totals.Income, totals.Expenses);
        }).ToList();
    }

    // ---- categories ----

    /// <summary>The default categories followed by the custom ones.</summary>
    public IReadOnlyList<TransactionCategory> Categories => [.. TransactionCategory.Defaults, .. customCategories];

    public List<TransactionCategory> CategoriesFor(TransactionKind kind) => Categories.Where(item => item.Kind == kind).ToList();

    /// <summary>The category with the id; the transfer sentinel for transfers.</summary>
    public TransactionCategory? Category(string id) => id == TransactionCategory.TransferId
        ? TransactionCategory.Transfer
        : Categories.FirstOrDefault(item => item.Id == id);

    public int TransactionCount(string categoryId) => transactions.Count(item => item.CategoryId == categoryId);

    public TransactionCategory AddCategory(string name, string symbol, TransactionKind kind)
    {
        var category = new TransactionCategory(TransactionCategory.CustomPrefix + J.GuidText(Guid.NewGuid()),
            CheckedCategoryName(name, kind, null), symbol, kind);
        customCategories.Add(category);
        return category;
    }

    public void UpdateCategory(string id, string name, string symbol)
    {
        var index = CustomIndex(id);
        var category = customCategories[index];
        customCategories[index] = category with { Name = CheckedCategoryName(name, category.Kind, id), Symbol = symbol };
    }

    /// <summary>
    /// Removes a custom category: its movements and recurring movements go to the kind's
    /// "other" category, its budget and its rules go away.
    /// </summary>
    public void DeleteCategory(string id)
    {
        var category = customCategories[CustomIndex(id)];
        var fallback = TransactionCategory.FallbackId(category.Kind);
        transactions = transactions.Select(item => item.CategoryId == id ? item with { CategoryId = fallback } : item).ToList();
        for (var index = 0; index < recurringRules.Count; index++)
            if (recurringRules[index].CategoryId == id) recurringRules[index] = recurringRules[index] with { CategoryId = fallback };
        budgets.Remove(id);
        categoryRules.RemoveAll(rule => rule.CategoryId == id);
        customCategories.Remove(category);
    }

    private int CustomIndex(string id)
    {
        var index = customCategories.FindIndex(item => item.Id == id);
        if (index >= 0) return index;
        throw CoreException.Of(Categories.Any(item => item.Id == id) ? ErrorCode.CategoryNotCustom : ErrorCode.UnknownCategory, id);
    }

    private string CheckedCategoryName(string name, TransactionKind kind, string? id)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw CoreException.Of(ErrorCode.CategoryEmptyName);
        if (clean.Length > 40) throw CoreException.Of(ErrorCode.CategoryNameTooLong);
        if (CategoriesFor(kind).Any(item => item.Id != id && Fmt.SameText(item.Name, clean)))
            throw CoreException.Of(ErrorCode.CategoryDuplicateName);
        return clean;
    }

    // ---- budgets ----

    /// <summary>Sets the monthly budget of an expense category; null removes it.</summary>
    public void SetBudget(decimal? amount, string categoryId)
    {
        var category = Category(categoryId) ?? throw CoreException.Of(ErrorCode.UnknownCategory, categoryId);
        if (category.Kind != TransactionKind.Expense || category.Id == TransactionCategory.TransferId)
            throw CoreException.Of(ErrorCode.BudgetOnlyForExpenses);
        if (amount is not { } value) { budgets.Remove(categoryId); return; }
        if (value <= 0) throw CoreException.Of(ErrorCode.AmountNotPositive);
        budgets[categoryId] = value;
    }

    /// <summary>Each budget against what its category spent in the interval, in the order of the categories.</summary>
    public IReadOnlyList<BudgetStatus> BudgetStatuses(DateInterval interval)
    {
        var spent = ExpensesByCategory(interval).ToDictionary(item => item.Id, item => item.Total);
        return CategoriesFor(TransactionKind.Expense).Where(category => budgets.ContainsKey(category.Id))
            .Select(category => new BudgetStatus(category, budgets[category.Id], spent.GetValueOrDefault(category.Id))).ToList();
    }

    // ---- accounts ----

    public Account? FindAccount(string id) => accounts.Find(item => item.Id == id);

    public int TransactionCountInAccount(string accountId) =>
        transactions.Count(item => item.AccountId == accountId || item.TransferToAccountId == accountId);

    /// <summary>Each account's balance: its opening balance, plus income, less expenses, with transfers moving money between the two.</summary>
    public IReadOnlyDictionary<string, decimal> Balances() => BalancesAt(null);

    private Dictionary<string, decimal> BalancesAt(DateTime? date)
    {
        var balances = accounts.ToDictionary(item => item.Id, item => item.OpeningBalance);
        foreach (var item in transactions)
        {
            if (date is { } limit && item.Date > limit) continue;
            balances[item.AccountId] = balances.GetValueOrDefault(item.AccountId) + item.SignedAmount;
            if (item.TransferToAccountId is { } to) balances[to] = balances.GetValueOrDefault(to) + item.Amount;
        }
        return balances;
    }

    public Account AddAccount(string name, string symbol, decimal openingBalance)
    {
        var account = new Account("conto-" + J.GuidText(Guid.NewGuid()), CheckedAccountName(name, null), symbol, openingBalance, null);
        accounts.Add(account);
        return account;
    }

    public void UpdateAccount(string id, string name, string symbol, decimal openingBalance, decimal? lowBalanceThreshold)
    {
        var index = accounts.FindIndex(item => item.Id == id);
        if (index < 0) throw CoreException.Of(ErrorCode.UnknownAccount);
        accounts[index] = accounts[index] with
        {
            Name = CheckedAccountName(name, id), Symbol = symbol, OpeningBalance = openingBalance, LowBalanceThreshold = lowBalanceThreshold,
        };
    }

    /// <summary>
    /// Removes an account; its movements, recurring movements and loans pass to the main account,
    /// and the transfers between the two, which would now go nowhere, go away.
    /// </summary>
    public void DeleteAccount(string id)
    {
        var account = FindAccount(id) ?? throw CoreException.Of(ErrorCode.UnknownAccount);
        if (account.IsMain) throw CoreException.Of(ErrorCode.MainAccount);
        string Moved(string accountId) => accountId == id ? Account.MainId : accountId;
        string? MovedTo(string? accountId) => accountId is null ? null : Moved(accountId);
        transactions = transactions
            .Select(item => item with { AccountId = Moved(item.AccountId), TransferToAccountId = MovedTo(item.TransferToAccountId) })
            .Where(item => item.AccountId != item.TransferToAccountId).ToList();
        var rules = recurringRules
            .Select(rule => rule with { AccountId = Moved(rule.AccountId), TransferToAccountId = MovedTo(rule.TransferToAccountId) })
            .Where(rule => rule.AccountId != rule.TransferToAccountId).ToList();
        recurringRules.Clear();
        recurringRules.AddRange(rules);
        for (var index = 0; index < loans.Count; index++) loans[index] = loans[index] with { AccountId = Moved(loans[index].AccountId) };
        accounts.Remove(account);
    }

    private string CheckedAccountName(string name, string? id)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw CoreException.Of(ErrorCode.AccountEmptyName);
        if (accounts.Any(item => item.Id != id && Fmt.SameText(item.Name, clean))) throw CoreException.Of(ErrorCode.DuplicateAccount);
        return clean;
    }

    // ---- search and import ----

    /// <summary>The movements that pass the filter, newest first.</summary>
    public List<Transaction> Search(TransactionFilter filter, DateTime now)
    {
        var query = new TransactionFilter.Query(filter.Text, Categories);
        var interval = filter.Interval(now);
        return transactions.Where(item => filter.Matches(item, query, interval)).OrderByDescending(item => item.Date).ToList();
    }

    /// <summary>
    /// Adds the imported movements. With <paramref name="detectTransfers"/>, an imported expense
    /// (or income) that meets an income (or expense) of the same amount on the same day in another
    /// account is one transfer between the two: that movement becomes the transfer and the row is
    /// not added again. Rows that fail the ledger's checks are skipped.
    /// </summary>
    public ImportResult ImportTransactions(IReadOnlyList<Transaction> items, bool detectTransfers)
    {
        int added = 0, transfers = 0, skipped = 0;
        foreach (var item in items)
        {
            var counterpart = detectTransfers && !item.IsTransfer
                ? transactions.FindIndex(other => !other.IsTransfer && other.AccountId != item.AccountId && other.Kind != item.Kind
                    && other.Amount == item.Amount && Cal.StartOfDay(other.Date) == Cal.StartOfDay(item.Date))
                : -1;
            try
            {
                if (counterpart >= 0)
                {
                    var other = transactions[counterpart];
                    var (from, to) = item.Kind == TransactionKind.Expense ? (item.AccountId, other.AccountId) : (other.AccountId, item.AccountId);
                    Update(other with
                    {
                        Kind = TransactionKind.Expense, CategoryId = TransactionCategory.TransferId, AccountId = from,
                        TransferToAccountId = to, Shares = [],
                    });
                    transfers++;
                }
                else
                {
                    Add(item);
                    added++;
                }
            }
            catch (CoreException)
            {
                skipped++;
            }
        }
        return new ImportResult(added, transfers, skipped);
    }
}
