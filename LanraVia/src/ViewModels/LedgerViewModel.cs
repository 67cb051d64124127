using System.IO;
using System.Net.Http;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using LanraVia.Core;
using LanraVia.Infrastructure;

namespace LanraVia.ViewModels;

/// <summary>The state the window displays, and the place every change happens.</summary>
/// <remarks>
/// Each change clones the ledger, edits the clone, swaps it in, raises <see cref="Changed"/>
/// so the window repaints, and hands it to the disk writer.
/// </remarks>
public sealed partial class LedgerViewModel : ObservableObject
{
    private readonly LedgerStore? store;
    private readonly AttachmentStore? attachmentStore;
    private readonly SettingsStore settings;
    private readonly Func<DateTime> now;
    private readonly System.Windows.Threading.Dispatcher dispatcher;

    public static string Version { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "?";

    /// <summary>Readings that depend only on the data, never on the account or the month shown.</summary>
    private static readonly HashSet<string> DataOnly =
        ["CategoriesById", "AccountBalances", "NetWorth", "NetWorthTrend", "Subscriptions", "Alerts", "ScenarioResult"];

    /// <summary>Readings that depend on the account shown but not on the month.</summary>
    private static readonly HashSet<string> SameInEveryMonth = ["VisibleLedger", "Forecast"];

    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private PaidFeature? upsellFeature;
    [ObservableProperty] private ImportSession? importSession;
    [ObservableProperty] private ExportRequest? exportRequest;
    [ObservableProperty] private bool isChoosingImportFile;
    [ObservableProperty] private TransactionDraft? draft;

    private DateTime selectedMonth;
    private string? selectedAccountId;
    private DateTime? salaryPostponedDay;
    private SearchResult? lastSearch;
    private bool alertNotifications;
    private ExchangeRates? exchangeRates;

    public ManagedProfile? Profile { get; }

    private Ledger ledger = new();
    private bool canSave = true;
    private bool canRemoveAttachments = true;
    private readonly DiskWriter disk = new();
    private List<Attachment> unsavedAttachments = [];

    /// <summary>
    /// A single reading, cached, of whatever the ledger has already been asked about.
    /// The ledger is replaced, never edited, so a reading is thrown away when it is replaced.
    /// </summary>
    private readonly Dictionary<string, object?> memo = [];

    public LicenseState LicenseState { get; private set; } = new LicenseState.Free();
    private readonly LicenseServiceClient licenseService = new(null, Http.Shared);
    private SalaryReminder salaryReminder = new(false, 27, 9);
    public IReadOnlyList<BackupInfo> Backups { get; private set; } = Array.Empty<BackupInfo>();
    private AlertSettings alertSettings = new();

    public LedgerViewModel(LedgerStore? store, AttachmentStore? attachmentStore = null, ManagedProfile? profile = null,
                           SettingsStore? settings = null, Func<DateTime>? now = null)
    {
        this.store = store;
        this.attachmentStore = attachmentStore;
        this.Profile = profile;
        this.settings = settings ?? SettingsStore.Shared;
        this.now = now ?? (() => Cal.Now);
        this.dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        this.selectedMonth = Cal.StartOfMonth(this.now());
        this.Load();
        this.LoadLicense();
        this.LoadSalaryReminder();
        this.RefreshRecurring();
        this.UpdateSalaryNotification();
        this.LoadBackupFolder();
        this.BackupIfNeeded();
        this.LoadAlertSettings();
        this.NotifyNewAlerts();
    }

    /// <summary>The model backed by the profile's files, or an unsaved one when the data folder is unreachable.</summary>
    public static LedgerViewModel Live(ManagedProfile? profile = null)
    {
        try
        {
            var profiles = new ProfileStore(ProfileStore.DefaultRoot);
            return new LedgerViewModel(profiles.LedgerStoreFor(profile?.Id), profiles.AttachmentStoreFor(profile?.Id), profile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new LedgerViewModel(null)
            {
                ErrorMessage = L.T("Non trovo la cartella dei dati: le modifiche non verranno salvate."),
            };
        }
    }

    public void FlushPendingWrites() => this.disk.WaitUntilDone();

    /// <summary>A model filled with made-up movements, for previews.</summary>
    public static LedgerViewModel Preview()
    {
        var model = new LedgerViewModel(null);
        model.StartDemo();
        return model;
    }

    public Ledger Ledger => this.ledger;

    public event EventHandler? Changed;

    public int Revision { get; private set; }

    /// <summary>Reads <paramref name="compute"/> once per change of the ledger…</summary>
    /// <remarks>…and, when it asks for <paramref name="usesClock"/>, of the minute too.</remarks>
    private T Memo<T>(string name, Func<T> compute, bool usesClock = false)
    {
        // The minute is part of the key, so a clock-based reading is recomputed once the minute
        // moves on, even when the ledger has not changed; old minute keys stay until the next
        // refresh.
        var key = usesClock ? $"{name}@{Clock}" : name;
        // The type test also guards against a cached null: a null value never matches T, so a
        // reading that returned null is computed again on every call.
        if (this.memo.TryGetValue(key, out var cached) && cached is T hit) return hit;
        var value = compute();
        this.memo[key] = value;
        return value;
    }

    /// <summary>What 'now' means to a reading cached per minute.</summary>
    private long Clock => (long)(Cal.ToUnixSeconds(this.now()) / 60);

    /// <summary>Swaps a new ledger in and says so.</summary>
    private void ReplaceLedger(Ledger value)
    {
        this.ledger = value;
        this.Revision++;
        // Clearing the cache here is what keeps the memo correct: readings are only valid for the
        // ledger they were taken from.
        this.Refresh(); // every reading of the old one is now of no use
    }

    /// <summary>Throws away every reading and tells the screen it is out of date.</summary>
    public void Refresh()
    {
        this.memo.Clear();
        this.NotifyViews();
    }

    private void NotifyViews()
    {
        // An empty property name tells WPF bindings that every property may have changed, so each
        // binding reads again.
        this.OnPropertyChanged(string.Empty); // every property on it has changed
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops the readings that depend on what is shown, not on the data.</summary>
    /// <remarks>
    /// Readings of the whole ledger are kept; readings taken at an earlier minute are dropped;
    /// the visible ledger and the forecast survive a change of month but not of account.
    /// </remarks>
    private void RefreshSelection(bool monthChanged)
    {
        var clock = $"@{this.Clock}";
        foreach (var key in this.memo.Keys.ToList())
        {
            var at = key.IndexOf('@');
            var name = at < 0 ? key : key[..at];
            // Keys built with usesClock end in "@" and the minute; one from an earlier minute is
            // stale even when its name would otherwise survive.
            var stale = at >= 0 && !key.EndsWith(clock, StringComparison.Ordinal);
            // A key is kept only when it was taken at the current minute (or has no minute) and
            // its reading survives this kind of change; everything else, including every per-month
            // reading, is dropped.
            if (!stale && (DataOnly.Contains(name) || (monthChanged && SameInEveryMonth.Contains(name)))) continue;
            this.memo.Remove(key);
        }
        this.NotifyViews();
    }

    public DateTime Now => this.now();

    public bool IsDemo { get; private set; }

    /// <summary>The month shown, as its first day.</summary>
    public DateTime SelectedMonth
    {
        get => this.selectedMonth;
        private set
        {
            var month = Cal.StartOfMonth(value);
            if (month == this.selectedMonth) return;
            this.selectedMonth = month;
            this.RefreshSelection(monthChanged: true);
        }
    }

    /// <summary>The span of the month the window shows.</summary>
    public DateInterval MonthInterval => Cal.MonthInterval(this.SelectedMonth);

    /// <summary>"Maggio 2026", with the first letter in upper case.</summary>
    public string MonthTitle
    {
        get
        {
            var text = Fmt.MonthYear(this.SelectedMonth);
            return text.Length == 0 ? text : char.ToUpper(text[0], L.Culture) + text[1..];
        }
    }

    /// <summary>Whether the shown month is the one containing today.</summary>
    public bool IsCurrentMonth => Cal.StartOfMonth(this.Now) == this.SelectedMonth;

    public void ShowPreviousMonth() => this.SelectedMonth = this.SelectedMonth.AddMonths(-1);

    public void ShowNextMonth() => this.SelectedMonth = this.SelectedMonth.AddMonths(1);

    public void ShowCurrentMonth() => this.SelectedMonth = Cal.StartOfMonth(this.now());

    /// <summary>The account whose ledger the window is working with, or null for all of them.</summary>
    private string? AccountFilter => this.ShowsAccounts ? this.SelectedAccountId : null;

    public bool HasTransactions => this.ledger.Transactions.Count > 0;

    public IReadOnlyList<Transaction> MonthTransactions =>
        this.Memo("MonthTransactions", () => this.VisibleLedger.TransactionsIn(this.MonthInterval));

    public PeriodTotals MonthTotals =>
        this.Memo("MonthTotals", () => this.VisibleLedger.Totals(this.MonthInterval));

    public IReadOnlyList<CategoryTotal> MonthExpensesByCategory =>
        this.Memo("MonthExpensesByCategory", () => this.VisibleLedger.ExpensesByCategory(this.MonthInterval));

    /// <summary>The totals of the twelve months up to the shown one.</summary>
    public IReadOnlyList<MonthTotals> Trend =>
        this.Memo("Trend", () => this.VisibleLedger.MonthlyTotals(12, this.SelectedMonth));

    public string? SelectedAccountId
    {
        get => this.selectedAccountId;
        set
        {
            if (value == this.selectedAccountId) return;
            this.selectedAccountId = value;
            this.RefreshSelection(monthChanged: false);
        }
    }

    /// <summary>The ledger restricted to the account shown.</summary>
    public Ledger VisibleLedger => this.Memo("VisibleLedger", () => this.ledger.Filtered(this.AccountFilter));

    public bool ShowsAccounts => this.Allows(PaidFeature.MultipleAccounts) && this.ledger.Accounts.Count > 1;

    public Account? AccountOf(Transaction transaction) => this.ledger.FindAccount(transaction.AccountId);

    public TransactionCategory? CategoryOf(Transaction transaction) =>
        this.CategoriesById.GetValueOrDefault(transaction.CategoryId) ?? this.ledger.Category(transaction.CategoryId);

    private Dictionary<string, TransactionCategory> CategoriesById => this.Memo("CategoriesById", () =>
    {
        var byId = new Dictionary<string, TransactionCategory>();
        foreach (var category in this.ledger.Categories) byId.TryAdd(category.Id, category);
        return byId;
    });

    /// <summary>Opens the editor on a new movement, dated today when today is in the shown month.</summary>
    public void StartNewTransaction(NewTransactionKind kind = NewTransactionKind.Expense)
    {
        var today = this.now();
        var date = Cal.StartOfMonth(today) == this.SelectedMonth ? today : this.SelectedMonth;
        var accountId = this.ShowsAccounts ? this.SelectedAccountId ?? Account.MainId : Account.MainId;
        if (kind is NewTransactionKind.Expense or NewTransactionKind.Income)
        {
            var transactionKind = kind == NewTransactionKind.Income ? TransactionKind.Income : TransactionKind.Expense;
            this.Draft = new TransactionDraft(date, this.ledger.CategoriesFor(transactionKind).FirstOrDefault()?.Id ?? "", transactionKind, accountId);
            return;
        }
        TransactionDraft next;
        if (!this.CanTransfer)
        {
            next = new TransactionDraft(date, this.ledger.CategoriesFor(TransactionKind.Expense).FirstOrDefault()?.Id ?? "", TransactionKind.Expense, accountId);
        }
        else
        {
            next = new TransactionDraft(date, TransactionCategory.TransferId, TransactionKind.Expense, accountId)
            {
                TransferToAccountId = this.ledger.Accounts.FirstOrDefault(account => account.Id != accountId)?.Id,
            };
        }
        this.Draft = next;
    }

    public void StartEditing(Guid id)
    {
        var transaction = this.ledger.FindTransaction(id);
        if (transaction is not null) this.Draft = new TransactionDraft(transaction);
    }

    /// <summary>Saves the draft, adding a recurring rule for it when a frequency is given.</summary>
    public void Save(TransactionDraft draft, Frequency? frequency = null)
    {
        var transaction = draft.ToTransaction();
        if (transaction is null) return;
        // Edits go to a clone so a CoreException part-way through leaves the shown ledger
        // untouched.
        var updated = this.ledger.Clone();
        try
        {
            if (draft.IsNew)
            {
                if (frequency is { } repeat && this.Allows(PaidFeature.RecurringTransactions))
                {
                    var rule = new RecurringRule
                    {
                        Kind = transaction.Kind,
                        Amount = transaction.Amount,
                        CategoryId = transaction.CategoryId,
                        AccountId = transaction.AccountId,
                        Note = transaction.Note,
                        Frequency = repeat,
                        StartDate = transaction.Date,
                        LastGenerated = transaction.Date,
                        TransferToAccountId = transaction.TransferToAccountId,
                    };
                    updated.SaveRecurringRule(rule);
                    // The transaction carries the rule's id so it is linked to the rule that
                    // generated it; LastGenerated is the same date so the rule does not
                    // immediately generate this occurrence again.
                    transaction = transaction with { RecurringRuleId = rule.Id };
                }
                updated.Add(transaction);
            }
            else
            {
                updated.Update(transaction);
            }
        }
        catch (CoreException exception)
        {
            this.ErrorMessage = exception.Message;
            return;
        }
        // Only reached on success, so a failed save keeps the editor open with the error shown.
        this.Draft = null;
        // The backing field is set directly so that the change of month does not refresh twice;
        // ReplaceLedger right after clears every reading anyway.
        this.selectedMonth = Cal.StartOfMonth(transaction.Date);
        this.ReplaceLedger(updated);
        this.Persist();
    }

    public void Delete(IEnumerable<Guid> ids)
    {
        var updated = this.ledger.Clone();
        foreach (var id in ids) updated.Delete(id);
        this.ReplaceLedger(updated);
        this.Persist();
    }

    public bool CanAttachFiles => this.attachmentStore is not null;

    /// <summary>Copies the files into the attachment folder; the ones that fail are reported together.</summary>
    public (List<Attachment> Attachments, string? Error) ImportAttachments(IEnumerable<string> paths)
    {
        if (this.attachmentStore is null) return ([], L.T("Gli allegati non sono disponibili."));
        var imported = new List<Attachment>();
        var errors = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                imported.Add(this.attachmentStore.ImportFile(path, this.now()));
            }
            catch (Exception exception) when (exception is CoreException or IOException or UnauthorizedAccessException)
            {
                errors.Add(exception.Message);
            }
        }
        // Kept until the draft closes (see OnDraftChanged), so cleanup leaves them alone in the
        // meantime.
        this.unsavedAttachments.AddRange(imported);
        // Successful copies are returned even when others failed; the errors are joined one per
        // line.
        return (imported, errors.Count == 0 ? null : string.Join("\n", errors));
    }

    public string? FilePath(Attachment attachment) => this.attachmentStore?.PathFor(attachment);

    /// <summary>The store whose orphaned files may be removed, or null when removing is not safe.</summary>
    private AttachmentStore? AttachmentCleanup =>
        this.IsDemo || !this.canSave || !this.canRemoveAttachments ? null : this.attachmentStore;

    /// <summary>Removes, off the ui thread, the attachments no movement and no open draft refers to.</summary>
    private void RemoveUnusedAttachments()
    {
        var cleanup = this.AttachmentCleanup;
        if (cleanup is null) return;
        // Attachments imported for a draft not yet saved are counted as in use, so they are not
        // removed as orphans while the editor is open.
        var kept = this.ledger.Transactions.SelectMany(item => item.Attachments).Concat(this.unsavedAttachments).ToList();
        // Taken on the ui thread before the work is queued, so the removal uses the time the
        // cleanup was asked for.
        var date = DateTime.Now;
        this.disk.Run(() =>
        {
            try
            {
                cleanup.RemoveOrphans(kept, date);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        });
    }

    // ---- license ----

    public string? LicenseProblem { get; private set; }

    public string? DeviceCode => DeviceInfo.Code;

    public License License => this.LicenseState is LicenseState.Active active ? new License(active.Info) : License.Free;

    private void LoadLicense()
    {
        var key = this.settings.GetString("licenseKey");
        if (key is null) return;
        try
        {
            var info = LicenseKey.Verify(key, null, this.now());
            var token = this.settings.GetString("licenseActivation");
            Activation? activation = null;
            // An activation is checked only when both a stored token and a readable device code
            // exist; otherwise the key stays in NeedsActivation.
            if (token is not null && this.DeviceCode is { } device) activation = TryVerifyActivation(token, info, device);
            this.LicenseState = activation is not null
                ? new LicenseState.Active(info, activation)
                : new LicenseState.NeedsActivation(info);
        }
        catch (CoreException exception)
        {
            this.LicenseState = new LicenseState.Free();
            // An invalid stored key falls back to free use and keeps the reason to show; the
            // stored key itself is not removed here.
            this.LicenseProblem = exception.Message;
        }
    }

    private static Activation? TryVerifyActivation(string token, LicenseInfo info, string device)
    {
        try
        {
            return ActivationToken.Verify(token, info, device, null);
        }
        catch (CoreException)
        {
            return null;
        }
    }

    /// <summary>Stores a license key and activates this computer with it; returns an error or null.</summary>
    public async Task<string?> ActivateLicenseAsync(string text)
    {
        LicenseInfo info;
        try
        {
            info = LicenseKey.Verify(text, null, this.now());
        }
        catch (CoreException exception)
        {
            return exception.Message;
        }
        // The key is written only after it verifies, and any old activation is removed because it
        // belonged to the previous key.
        this.settings.Set("licenseKey", LicenseKey.Normalized(text));
        this.settings.Remove("licenseActivation");
        // NeedsActivation is set before the network call, so if activation fails the key is still
        // kept and can be activated later, with a code or again online.
        this.LicenseState = new LicenseState.NeedsActivation(info);
        this.LicenseProblem = null;
        this.Refresh();
        return await this.ActivateThisComputerAsync();
    }

    public async Task<string?> ActivateThisComputerAsync()
    {
        // Returns null, meaning no error, when there is nothing to activate.
        if (this.LicenseState is not LicenseState.NeedsActivation pending
            || this.settings.GetString("licenseKey") is not { } key) return null;
        if (this.DeviceCode is not { } device) return L.T("Non riesco a leggere il codice di questo computer.");
        try
        {
            var token = await this.licenseService.ActivateAsync(key, device, Environment.MachineName, CancellationToken.None);
            return this.StoreActivation(token, pending.Info);
        }
        catch (CoreException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>Activates with a code obtained elsewhere, for a computer that cannot reach the service.</summary>
    public string? ActivateWithCode(string text) =>
        this.LicenseState is LicenseState.NeedsActivation pending ? this.StoreActivation(text, pending.Info) : null;

    private string? StoreActivation(string token, LicenseInfo info)
    {
        if (this.DeviceCode is not { } device) return L.T("Non riesco a leggere il codice di questo computer.");
        try
        {
            var activation = ActivationToken.Verify(token, info, device, null);
            // The token is stored only after it verifies against this key and this device.
            this.settings.Set("licenseActivation", LicenseKey.Normalized(token));
            this.LicenseState = new LicenseState.Active(info, activation);
            // Recurring movements are a paid feature, so the ones that came due while unlicensed
            // are generated as soon as the licence becomes active.
            this.RefreshRecurring();
            this.Refresh();
            return null;
        }
        catch (CoreException exception)
        {
            return exception.Message;
        }
    }

    public async Task<string?> DeactivateThisComputerAsync()
    {
        if (this.LicenseState is not LicenseState.Active
            || this.settings.GetString("licenseKey") is not { } key
            || this.DeviceCode is not { } device) return null;
        try
        {
            await this.licenseService.DeactivateAsync(key, device, CancellationToken.None);
        }
        catch (CoreException exception)
        {
            return exception.Message;
        }
        // The licence is removed locally only after the service accepts the deactivation; a
        // failure leaves this computer active.
        this.RemoveLicense();
        return null;
    }

    public void RemoveLicense()
    {
        this.settings.Remove("licenseKey");
        this.settings.Remove("licenseActivation");
        this.LicenseState = new LicenseState.Free();
        this.LicenseProblem = null;
        this.Refresh();
    }

    public bool Allows(PaidFeature feature) => this.License.Allows(feature);

    // ---- budgets and categories ----

    public IReadOnlyList<BudgetStatus> MonthBudgets =>
        this.Memo("MonthBudgets", () => this.VisibleLedger.BudgetStatuses(this.MonthInterval));

    public IReadOnlyList<BudgetStatus> ExceededBudgets =>
        this.Allows(PaidFeature.Budgets)
            ? this.MonthBudgets.Where(item => item.Level == BudgetLevel.Over).ToList()
            : new List<BudgetStatus>();

    public decimal MonthSpending(string categoryId) =>
        this.MonthExpensesByCategory.FirstOrDefault(item => item.Category.Id == categoryId)?.Total ?? 0m;

    /// <summary>Sets a category's monthly budget; an empty text removes it.</summary>
    public string? SetBudget(string text, string categoryId)
    {
        var trimmed = text.Trim();
        // An empty text gives a null amount, which removes the budget; any other text must parse
        // or the budget is left unchanged.
        decimal? amount = trimmed.Length != 0 ? AmountParser.Parse(trimmed) : null;
        if (trimmed.Length > 0 && amount is null) return L.T("Scrivi un importo, per esempio 250 o 250,00.");
        return this.Change(item => item.SetBudget(amount, categoryId));
    }

    public string? AddCategory(string name, string symbol, TransactionKind kind) =>
        this.Change(item => item.AddCategory(name, symbol, kind));

    public string? UpdateCategory(string id, string name, string symbol) =>
        this.Change(item => item.UpdateCategory(id, name, symbol));

    public string? DeleteCategory(string id) => this.Change(item => item.DeleteCategory(id));

    /// <summary>Applies <paramref name="edit"/> to a copy of the ledger and keeps it, or returns why not.</summary>
    private string? Change(Action<Ledger> edit)
    {
        var updated = this.ledger.Clone();
        try
        {
            edit(updated);
        }
        catch (CoreException exception)
        {
            return exception.Message;
        }
        this.ReplaceLedger(updated);
        this.Persist();
        return null;
    }

    // ---- accounts ----

    public string? AddAccount(string name, string symbol, decimal openingBalance, decimal? lowBalanceThreshold = null) =>
        this.Change(item =>
        {
            var account = item.AddAccount(name, symbol, openingBalance);
            // Added first and then updated, so the low-balance threshold, which AddAccount does
            // not take, is set inside the same edit.
            item.UpdateAccount(account.Id, account.Name, symbol, openingBalance, lowBalanceThreshold);
        });

    public string? UpdateAccount(string id, string name, string symbol, decimal openingBalance, decimal? lowBalanceThreshold = null) =>
        this.Change(item => item.UpdateAccount(id, name, symbol, openingBalance, lowBalanceThreshold));

    public string? DeleteAccount(string id)
    {
        // Cleared through the field inside the edit, without a refresh, because Change refreshes all
        // readings when it succeeds; if the delete fails the selection stays.
        return this.Change(item =>
        {
            item.DeleteAccount(id);
            if (this.selectedAccountId == id) this.selectedAccountId = null;
        });
    }

    // ---- recurring ----

    public string? SaveRecurringRule(RecurringRule rule)
    {
        var error = this.Change(item => item.SaveRecurringRule(rule));
        // Regenerated only after a successful save, so a new or changed rule adds its due
        // movements at once.
        if (error is null) this.RefreshRecurring();
        return error;
    }

    public void DeleteRecurringRule(Guid id) => this.Change(item => item.DeleteRecurringRule(id));

    /// <summary>Adds the recurring movements that have come due, and saves if there were any.</summary>
    public void RefreshRecurring()
    {
        // Skipped in the demo so made-up data never gets generated movements, and without the
        // licence.
        if (!this.Allows(PaidFeature.RecurringTransactions) || this.IsDemo) return;
        var updated = this.ledger.Clone();
        // Saves only when at least one movement was generated, so opening the app with nothing due
        // writes nothing.
        if (updated.GenerateRecurring(this.now()) > 0)
        {
            this.ReplaceLedger(updated);
            this.Persist();
        }
    }

    // ---- category rules ----

    public string? SaveCategoryRule(CategoryRule rule) => this.Change(item => item.SaveCategoryRule(rule));

    public void DeleteCategoryRule(Guid id) => this.Change(item => item.DeleteCategoryRule(id));

    public void MoveCategoryRule(Guid id, int offset) => this.Change(item => item.MoveCategoryRule(id, offset));

    /// <summary>Applies the rules to every movement; returns how many were recategorised.</summary>
    public int ApplyCategoryRules()
    {
        var moved = 0;
        // Change runs the edit synchronously, so moved holds the count on return; if the edit
        // throws it stays at 0.
        this.Change(item => moved = item.ApplyCategoryRules());
        return moved;
    }

    /// <summary>Categorises imported rows by the rules and puts them in the chosen account.</summary>
    public List<Transaction> PrepareImport(IEnumerable<Transaction> transactions, string accountId) =>
        transactions.Select(transaction =>
            (this.Allows(PaidFeature.CategoryRules) ? this.ledger.Categorized(transaction) : transaction)
                with { AccountId = this.ShowsAccounts ? accountId : Account.MainId }).ToList();

    // ---- forecast ----

    public MonthForecast? Forecast =>
        !this.Allows(PaidFeature.Forecasts) || !this.IsCurrentMonth
            ? null
            : this.Memo("Forecast", () => this.VisibleLedger.Forecast(this.now(), 3), usesClock: true);

    // ---- salary ----

    public SalaryReminder SalaryReminder
    {
        get => this.salaryReminder;
        set
        {
            this.salaryReminder = value;
            this.settings.Set(SettingsStore.SalaryReminderKey, value.ToJson());
            this.UpdateSalaryNotification();
            this.Refresh();
        }
    }

    private void LoadSalaryReminder()
    {
        var saved = this.settings.GetObject(SettingsStore.SalaryReminderKey);
        if (saved is not null) this.salaryReminder = SalaryReminder.FromJson(saved);
        this.salaryPostponedDay = Cal.FromIso(this.settings.GetString(SettingsStore.SalaryReminderDismissedDay));
    }

    public bool IsSalaryDue
    {
        get
        {
            // Never shown for a managed profile or in the demo.
            if (!this.Allows(PaidFeature.SalaryReminder) || this.IsDemo || this.Profile is not null) return false;
            // Postponed on a day, the reminder stays hidden for the rest of that day and shows
            // again from the next one.
            if (this.salaryPostponedDay is { } postponed && postponed >= Cal.StartOfDay(this.now())) return false;
            return this.salaryReminder.IsDue(this.now(), this.ledger);
        }
    }

    /// <summary>Hides the reminder until tomorrow.</summary>
    public void PostponeSalaryReminder()
    {
        this.salaryPostponedDay = Cal.StartOfDay(this.now());
        this.settings.Set(SettingsStore.SalaryReminderDismissedDay, Cal.ToIso(this.salaryPostponedDay.Value));
        this.Refresh();
    }

    /// <summary>Opens the editor on a salary, copied from the last one when there is one.</summary>
    public void StartSalaryEntry()
    {
        var next = new TransactionDraft(this.now(), TransactionCategory.SalaryId, TransactionKind.Income, Account.MainId);
        if (this.ledger.LastSalary is { } last)
            next = next with { AmountText = new TransactionDraft(last).AmountText, Note = last.Note, AccountId = last.AccountId };
        else
            next = next with { Note = L.T("Stipendio") };
        this.Draft = next;
    }

    private void UpdateSalaryNotification()
    {
        // Only the main, saved ledger schedules system notifications; a profile or an unsaved
        // model does not.
        if (this.store is null || this.Profile is not null) return;
        var next = this.Allows(PaidFeature.SalaryReminder) && !this.IsDemo
            ? this.salaryReminder.NextNotification(this.now(), this.ledger)
            : null;
        Notifier.Shared.ScheduleSalary(next);
    }

    // ---- unemployment ----

    public UnemploymentPeriod? CurrentUnemployment =>
        this.Allows(PaidFeature.Unemployment) ? this.ledger.CurrentUnemployment : null;

    public string? SaveUnemploymentPeriod(UnemploymentPeriod period)
    {
        var error = this.Change(item => item.SaveUnemploymentPeriod(period));
        if (error is null) this.RefreshRecurring();
        return error;
    }

    public void DeleteUnemploymentPeriod(Guid id) => this.Change(item => item.DeleteUnemploymentPeriod(id));

    /// <summary>The months of the trend that overlap a period of unemployment.</summary>
    public IReadOnlySet<DateTime> UnemploymentMonths =>
        this.Allows(PaidFeature.Unemployment)
            ? this.Memo("UnemploymentMonths", () =>
                (from month in this.Trend.Select(item => item.Month)
                 where this.ledger.UnemploymentPeriods.Any(period => period.Overlaps(Cal.MonthInterval(month)))
                 select month).ToHashSet())
            : new HashSet<DateTime>();

    /// <summary>Which of the sidebar's pages is shown.</summary>
    public SidebarItem SidebarSelection
    {
        get;
        set
        {
            if (value == field) return;
            field = value;
            this.OnPropertyChanged();
        }
    } = SidebarItem.Transactions;

    /// <summary>The totals of the month before the shown one, or null when it has no transaction.</summary>
    /// <remarks>Comparing with an empty month would show a change that is not a fact about what was spent.</remarks>
    public PeriodTotals? PreviousMonthTotals => this.Memo("PreviousMonthTotals", () =>
    {
        var interval = Cal.MonthInterval(this.SelectedMonth.AddMonths(-1));
        // Checked on every movement of the account shown, not just the month, so a month with no
        // movements gives null instead of all-zero totals.
        return this.VisibleLedger.Transactions.Any(item => interval.Includes(item.Date))
            ? this.VisibleLedger.Totals(interval) : null;
    });

    /// <summary>"Aprile", for the comparison the header makes.</summary>
    public string PreviousMonthName => Fmt.MonthName(this.SelectedMonth.AddMonths(-1));

    // ---- search ----

    /// <summary>The transactions matching <paramref name="filter"/>.</summary>
    /// <remarks>The last answer is reused while the filter, the ledger and the minute are the same.</remarks>
    public IReadOnlyList<Transaction> Search(TransactionFilter filter)
    {
        var last = this.lastSearch;
        // A new Revision means a new ledger; the clock is compared too because the filter may use
        // relative dates from now.
        if (last is not null && last.Filter == filter && last.Revision == this.Revision && last.Clock == this.Clock)
            return last.Items;
        var items = this.ledger.Search(filter, this.now());
        this.lastSearch = new SearchResult(filter, this.Revision, this.Clock, items);
        return items;
    }

    public string? SaveSearch(SavedSearch search) => this.Change(item => item.SaveSearch(search));

    public void DeleteSearch(Guid id)
    {
        // Moves the sidebar away first, so it is never left pointing at a search that no longer
        // exists.
        if (this.SidebarSelection == SidebarItem.SavedSearch(id)) this.SidebarSelection = SidebarItem.Search;
        this.Change(item => item.DeleteSearch(id));
    }

    /// <summary>Asks the window to save <paramref name="transactions"/> as a CSV file, or offers the paid feature.</summary>
    public void RequestExport(IEnumerable<Transaction> transactions, string name)
    {
        if (!this.Allows(PaidFeature.CsvExport)) { this.UpsellFeature = PaidFeature.CsvExport; return; }
        this.ExportRequest = new ExportRequest(CsvExport.Make(transactions, this.ledger.Categories, L.Culture), $"LanraVia {name}");
    }

    // ---- goals ----

    public string? SaveGoal(SavingsGoal goal) => this.Change(item => item.SaveGoal(goal));

    public void DeleteGoal(Guid id) => this.Change(item => item.DeleteGoal(id));

    /// <summary>Adds a payment or a withdrawal, read from the amount field the sheet has.</summary>
    public string? AddContribution(string text, bool withdrawal, Guid goalId, DateTime date, string? note)
    {
        var amount = AmountParser.Parse(text);
        // Rejects empty, unreadable, zero and negative amounts; the sign is chosen by the
        // withdrawal flag instead.
        if (amount is not > 0m) return L.T("Scrivi un importo maggiore di zero, per esempio 12,50.");
        // Dated at midday so the day does not shift when the time is converted between zones.
        return this.Change(item => item.AddContribution(withdrawal ? -amount.Value : amount.Value, goalId, Cal.Midday(date), note));
    }

    public void DeleteContribution(Guid id, Guid goalId) => this.Change(item => item.DeleteContribution(id, goalId));

    /// <summary>Registers a transaction from the quick-add bar, dated now.</summary>
    public string? QuickAdd(TransactionKind kind, string? amountText, string categoryId, string? note)
    {
        var accountId = this.ShowsAccounts ? this.SelectedAccountId ?? Account.MainId : Account.MainId;
        var quick = new TransactionDraft(this.now(), categoryId, kind, accountId)
        {
            AmountText = amountText,
            Note = note,
        };
        var transaction = quick.ToTransaction();
        // A null transaction means the draft did not produce one; the message assumes the amount
        // was the cause.
        if (transaction is null) return L.T("Scrivi un importo maggiore di zero, per esempio 12,50.");
        return this.Change(item => item.Add(transaction));
    }

    // ---- backups ----

    /// <summary>Where copies are kept, if the person chose another folder; else null.</summary>
    public string? CustomBackupFolder { get; private set; }

    /// <summary>Why the latest backup or restore failed, if it did.</summary>
    public string? BackupError { get; private set; }

    /// <summary>The folder copies are kept in.</summary>
    public string? BackupFolder => this.CustomBackupFolder ?? BackupStore.DefaultFolder;

    private void LoadBackupFolder()
    {
        this.CustomBackupFolder = this.settings.GetString(SettingsStore.BackupFolder);
        this.RefreshBackups();
    }

    /// <summary>Keeps copies in <paramref name="path"/> from now on, and backs up into it at once.</summary>
    public void ChooseBackupFolder(string path)
    {
        // Proved first, and the preference not written until it is.
        try
        {
            Directory.CreateDirectory(path);
            var proof = Path.Combine(path, $".lanravia-{Guid.NewGuid():N}");
            // Writing and deleting a throwaway file proves the folder is writable before it is
            // stored as the preference; the guid keeps it from hitting an existing file.
            File.WriteAllText(proof, "");
            File.Delete(proof);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            this.BackupError = L.F("Non riesco a usare questa cartella per i backup: %@", exception.Message);
            this.NotifyViews();
            return;
        }
        this.settings.Set(SettingsStore.BackupFolder, path);
        this.CustomBackupFolder = path;
        // The first copy goes into the new folder at once instead of waiting a day.
        this.BackupNow();
    }

    /// <summary>Back to <see cref="BackupStore.DefaultFolder"/>.</summary>
    public void UseDefaultBackupFolder()
    {
        this.settings.Remove(SettingsStore.BackupFolder);
        this.CustomBackupFolder = null;
        this.RefreshBackups();
    }

    /// <summary>Copies the file away, if the last copy was taken more than a day ago.</summary>
    public void BackupIfNeeded() { ScheduleBackup(onlyIfNeeded: true); }

    /// <summary>Copies the file away at once, regardless of the last copy.</summary>
    public void BackupNow() { ScheduleBackup(onlyIfNeeded: false); }

    /// <summary>Backs up and lists the copies off the ui thread, then shows the result on it.</summary>
    private void ScheduleBackup(bool onlyIfNeeded)
    {
        var folder = this.BackupFolder;
        if (folder is null) return;
        // Nothing is copied from the demo or from a file that must not be overwritten; the folder
        // is still listed.
        var dataFile = this.canSave && !this.IsDemo ? this.store?.FilePath : null;
        var attachmentsFolder = this.attachmentStore?.Folder;
        // Read on the ui thread, since the work below runs on the disk writer's thread.
        var now = this.now();
        var owner = this.BackupOwner;

        this.disk.Run(() =>
        {
            List<BackupInfo> listed;
            var store = new BackupStore(folder);
            (string? error, bool finished) outcome = (null, false);

            // A data file that doesn't exist is "nothing has been saved yet", not a failed backup.
            if (dataFile is not null && File.Exists(dataFile)
                && (!onlyIfNeeded || store.NeedsBackup(now, 86400, owner?.ProfileId)))
            {
                try
                {
                    store.MakeBackup(dataFile, attachmentsFolder, now, owner);
                    outcome = (null, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    outcome = (L.F("Backup non riuscito: %@", ex.Message), true);
                }
            }

            try { listed = store.List(owner?.ProfileId); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { listed = []; }

            this.dispatcher.BeginInvoke(new Action(() =>
            {
                // When no backup was attempted, the previous error is kept instead of being
                // cleared by a mere listing.
                var error = outcome.finished ? outcome.error : this.BackupError;
                // Skips the repaint when neither the error nor the list changed.
                if (error == this.BackupError && listed.SequenceEqual(this.Backups)) return;
                this.Backups = listed;
                this.BackupError = error;
                this.NotifyViews();
            }));
        });
    }

    /// <summary>Replaces the current file and its attachments with <paramref name="backup"/>.</summary>
    /// <remarks>Takes a copy of what is being replaced first, so a restore that changes its mind loses nothing.</remarks>
    public void Restore(BackupInfo backup)
    {
        if (this.store is null || this.attachmentStore is null || this.IsDemo) return;

        // Every write in flight is written first, so the copy taken below has it.
        this.disk.WaitUntilDone();
        this.WithBackupStore(backups =>
        {
            try
            {
                // A copy of the current file is taken first, so the data being replaced can itself
                // be restored.
                if (File.Exists(this.store.FilePath))
                    backups.MakeBackup(this.store.FilePath, this.attachmentStore.Folder, this.now(), this.BackupOwner);
                backups.Restore(backup, this.store.FilePath, this.attachmentStore.Folder);
                this.BackupError = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                this.BackupError = L.F("Ripristino non riuscito: %@", ex.Message);
            }
        });

        // Reset before loading so that, when there is no store or the file cannot be read, the old
        // ledger is not left showing as if restored.
        this.ledger = new Ledger();
        this.Load();
        // Load sets the field directly, so Revision is bumped here to invalidate the cached
        // search.
        this.Revision++; // a restored ledger is a different answer
        this.RefreshRecurring();
        this.Refresh();
    }

    /// <summary>Runs <paramref name="body"/> on the backup folder, then lists its copies.</summary>
    private void WithBackupStore(Action<BackupStore> body)
    {
        var folder = this.BackupFolder;
        if (folder is null) return;
        var backups = new BackupStore(folder);
        body(backups);
        // Listed even when the body failed, so the list reflects the folder after the attempt.
        try { this.Backups = backups.List(this.Profile?.Id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { this.Backups = []; }
    }

    private BackupOwner? BackupOwner => this.Profile is null ? null : new BackupOwner(this.Profile);

    private void RefreshBackups()
    {
        this.WithBackupStore(_ => { });
        this.NotifyViews();
    }

    public bool CanTransfer => this.Allows(PaidFeature.Transfers) && this.ledger.Accounts.Count > 1;

    public string TransferDescription(Transaction transaction)
    {
        var from = this.ledger.FindAccount(transaction.AccountId)?.Name ?? "";
        var to = transaction.TransferToAccountId is { } toId ? this.ledger.FindAccount(toId)?.Name ?? "" : "";
        return $"{from} → {to}";
    }

    // ---- patrimonio ----

    /// <summary>What the person owns now, and what the debts on it are.</summary>
    public NetWorth NetWorth => this.Memo("NetWorth", () => this.ledger.NetWorthAt(this.now()), usesClock: true);

    /// <summary>The net worth at each of the last twelve month-ends.</summary>
    public IReadOnlyList<NetWorthPoint> NetWorthTrend =>
        this.Memo("NetWorthTrend", () => this.ledger.NetWorthTrend(12, this.now()), usesClock: true);

    /// <summary>Each account's balance, computed once per ledger.</summary>
    public IReadOnlyDictionary<string, decimal> AccountBalances =>
        this.Memo("AccountBalances", () => this.ledger.Balances());

    public string? SaveLoan(Loan loan, bool createRecurring)
    {
        var error = this.Change(item => item.SaveLoan(loan, createRecurring));
        if (error is null) this.RefreshRecurring();
        return error;
    }

    public void DeleteLoan(Guid id) => this.Change(item => item.DeleteLoan(id));

    public string? SaveAsset(Asset asset) => this.Change(item => item.SaveAsset(asset));

    public string? AddValuation(string? text, Guid assetId, DateTime date)
    {
        var amount = AmountParser.Parse(text);
        if (amount is null) return L.T("Scrivi il valore, per esempio 12.000.");
        var value = amount.Value;
        return this.Change(item => item.AddValuation(value, assetId, Cal.Midday(date)));
    }

    public void DeleteAsset(Guid id) => this.Change(item => item.DeleteAsset(id));

    /// <summary>The recurring candidates detected in the ledger.</summary>
    public IReadOnlyList<DetectedSubscription> Subscriptions =>
        this.Allows(PaidFeature.Subscriptions)
            ? this.Memo("Subscriptions", () => this.ledger.DetectSubscriptions(this.now()), usesClock: true)
            : new List<DetectedSubscription>();

    /// <summary>Turns a detected candidate into a recurring movement, so that it stops being proposed.</summary>
    public string? MakeRecurring(DetectedSubscription subscription)
    {
        var saved = this.Change(item => item.MakeRecurring(subscription));
        if (saved is null) this.RefreshRecurring();
        return saved;
    }

    public void IgnoreSubscription(string key) => this.Change(item => item.IgnoreSubscription(key));

    /// <summary>Puts back the ones the person had said were not worth showing.</summary>
    public void RestoreIgnoredSubscriptions() => this.Change(item => item.RestoreIgnoredSubscriptions());

    // ---- alerts ----

    /// <summary>Which alerts are produced and how early.</summary>
    public AlertSettings AlertSettings
    {
        get => this.alertSettings;
        set
        {
            this.alertSettings = value;
            this.settings.Set(SettingsStore.AlertSettingsKey, value.ToJson());
            this.Refresh();
        }
    }

    /// <summary>Whether a new alert makes a notification. Off until the person asks.</summary>
    public bool AlertNotifications
    {
        get => this.alertNotifications;
        set
        {
            this.alertNotifications = value;
            this.settings.Set(SettingsStore.AlertNotifications, value);
            this.Refresh();
        }
    }

    private void LoadAlertSettings()
    {
        var saved = this.settings.GetObject(SettingsStore.AlertSettingsKey);
        if (saved is not null) this.alertSettings = AlertSettings.FromJson(saved);
        this.alertNotifications = this.settings.GetBool(SettingsStore.AlertNotifications) ?? false;
    }

    /// <summary>The alerts worth showing now.</summary>
    public IReadOnlyList<SmartAlert> Alerts =>
        this.Allows(PaidFeature.SmartAlerts) && !this.IsDemo
            ? this.Memo("Alerts", () => this.ledger.Alerts(this.now(), this.alertSettings), usesClock: true)
            : new List<SmartAlert>();

    /// <summary>Answers one, so it is not shown again.</summary>
    public void DismissAlert(string id) => this.Change(item => item.DismissAlert(id));

    /// <summary>Sends one notification for the alerts not notified before, and remembers the latest 500.</summary>
    private void NotifyNewAlerts()
    {
        if (!this.alertNotifications || this.store is null || this.Profile is not null) return;
        var notified = this.settings.GetStrings(SettingsStore.NotifiedAlerts);
        var known = notified.ToHashSet(StringComparer.Ordinal);

        // Each alert id is notified once, across launches, since the ids are stored in the
        // settings.
        var fresh = this.Alerts.Where(alert => !known.Contains(alert.Id)).ToList();
        if (fresh.Count == 0) return;

        Notifier.Shared.Notify(fresh);
        var all = notified.Concat(fresh.Select(alert => alert.Id)).ToList();
        // Only the last 500 ids are remembered; an older alert dropped from the list could be
        // notified again if it is still produced.
        this.settings.Set(SettingsStore.NotifiedAlerts, all.Skip(Math.Max(0, all.Count - 500)));
    }

    // ---- who you share with ----

    public string? AddPerson(string name) => this.Change(item => item.AddPerson(name));

    public void DeletePerson(Guid id) => this.Change(item => item.DeletePerson(id));

    /// <summary>Records money lent, borrowed or paid back with a person.</summary>
    public string? AddSharedEntry(SharedEntryKind kind, string? amountText, Guid personId, DateTime date, string note)
    {
        var amount = AmountParser.Parse(amountText);
        if (amount is not > 0m) return L.T("Scrivi un importo maggiore di zero, per esempio 12,50.");

        return this.Change(item => item.AddSharedEntry(new SharedEntry
            {
                PersonId = personId,
                Kind = kind,
                Amount = amount.Value,
                Date = Cal.Midday(date),
                Note = note.Trim(),
            }));
    }

    public void DeleteSharedEntry(Guid id) => this.Change(item => item.DeleteSharedEntry(id));

    // ---- exchange rates ----

    /// <summary>
    /// The rate for <paramref name="currency"/> on <paramref name="date"/>, fetched from the ECB once
    /// and then read from memory; null when it cannot be fetched.
    /// </summary>
    public async Task<decimal?> ExchangeRateAsync(string currency, DateTime date)
    {
        // A rate already fetched is reused; a miss fetches the whole set again, replacing what was
        // remembered.
        if (this.exchangeRates?.Rate(currency, date) is { } remembered) return remembered;
        try { this.exchangeRates = await ExchangeRates.FetchEcbAsync(Http.Shared, CancellationToken.None); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or FormatException or System.Xml.XmlException)
        { return null; }
        // Null when the fetched set still has no rate for this currency or date.
        return this.exchangeRates.Rate(currency, date);
    }

    // ---- what if ----

    /// <summary>The adjustments being simulated, kept here so they outlive the screen.</summary>
    public IReadOnlyList<ScenarioAdjustment> ScenarioAdjustments
    {
        get;
        set
        {
            field = value;
            this.Refresh();
        }
    } = [];

    public ScenarioResult ScenarioResult => this.Memo("ScenarioResult", () =>
        this.ledger.Simulate(this.ScenarioAdjustments, this.now(), 3), usesClock: true);

    // ---- import and export ----

    /// <summary>Asks the window to let the person pick a file, or offers the paid feature.</summary>
    public void RequestImport()
    {
        if (!this.Allows(PaidFeature.CsvImport)) { this.UpsellFeature = PaidFeature.CsvImport; return; }
        this.IsChoosingImportFile = true;
    }

    /// <summary>Reads <paramref name="path"/> and opens the import flow with its rows.</summary>
    public void OpenImportFile(string path)
    {
        var fileName = Path.GetFileName(path);
        string text;
        try
        {
            text = Csv.Decode(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CoreException)
        {
            this.ErrorMessage = L.F("Non riesco a leggere «%@».", fileName);
            return;
        }
        // Decoding failures are caught above; parsing gives a list, and an empty one is reported
        // instead of opening the import flow.
        var rows = Csv.Parse(text);
        if (rows.Count == 0) { this.ErrorMessage = L.F("«%@» non contiene righe da importare.", fileName); return; }
        this.ImportSession = new ImportSession(fileName, rows);
    }

    /// <summary>Adds the confirmed rows to the ledger and shows the latest imported month.</summary>
    public Ledger.ImportResult ImportTransactions(IReadOnlyList<Transaction> items, bool detectTransfers = false)
    {
        var updated = this.ledger.Clone();
        var result = updated.ImportTransactions(items, detectTransfers && this.CanTransfer);
        // Same reason as in Save: the field is set without refreshing because ReplaceLedger
        // refreshes on the next line. With no items the month shown stays as it was.
        if (items.Count > 0) this.selectedMonth = Cal.StartOfMonth(items.Max(item => item.Date));
        this.ReplaceLedger(updated);
        this.Persist();
        return result;
    }

    public void RequestExport(bool onlySelectedMonth)
    {
        if (!this.Allows(PaidFeature.CsvExport)) { this.UpsellFeature = PaidFeature.CsvExport; return; }
        var visible = onlySelectedMonth ? this.MonthTransactions : this.ledger.Transactions;
        var name = onlySelectedMonth
            ? $"LanraVia {this.SelectedMonth:yyyy-MM}"
            : "LanraVia";
        this.ExportRequest = new ExportRequest(CsvExport.Make(visible, this.ledger.Categories, L.Culture), name);
    }

    // ---- demo ----

    /// <summary>Fills the window with a year of made-up movements, in memory only.</summary>
    public void StartDemo()
    {
        // Only on an empty ledger, so the demo never hides real data.
        if (this.HasTransactions) return;
        this.IsDemo = true;
        // Set through the field for the same reason; the ledger swap that follows refreshes
        // everything.
        this.selectedMonth = Cal.StartOfMonth(this.now());
        // IsDemo is set before the swap so Persist and cleanup, which check it, never write the
        // made-up data.
        this.ReplaceLedger(new Ledger(SampleData.Transactions(this.now(), 12, 2026)));
    }

    public void EndDemo()
    {
        this.IsDemo = false;
        // Reset first so, with no store, the made-up movements do not stay after the demo ends.
        this.ledger = new Ledger();
        this.Load();
        this.Revision++; // a new ledger is a new answer
        this.Refresh();
    }

    // ---- persistence ----

    private void Load()
    {
        if (this.store is null) return;
        // Waits for queued writes so the file read is the latest one saved.
        this.disk.WaitUntilDone();
        try
        {
            this.ledger = this.store.Load();
            // Runs only after a successful read, since orphans are judged against the loaded
            // ledger.
            this.RemoveUnusedAttachments();
        }
        catch (CoreException coreException) when (coreException.Code == ErrorCode.NewerFormat)
        {
            // Saving would overwrite a file written by a newer version with less data than it
            // holds.
            this.canSave = false; this.canRemoveAttachments = false; // never replace a file not read here
            this.ErrorMessage = L.F("%@ Le modifiche non verranno salvate.", coreException.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this.canSave = false; this.canRemoveAttachments = false;
            this.ErrorMessage = L.T("Non riesco a leggere i movimenti. Le modifiche non verranno salvate.");
        }
        catch (Exception)
        {
            // A file that doesn't read back is moved away, kept, and the ledger starts empty.
            this.canRemoveAttachments = false;
            try
            {
                var moved = this.store.MoveAsideDamagedFile();
                this.ErrorMessage = L.F("Il file dei movimenti era danneggiato: l'ho spostato in «%@» e LanraVia riparte vuoto.", Path.GetFileName(moved));
            }
            catch (Exception innerEx) when (innerEx is IOException or UnauthorizedAccessException)
            {
                // If the damaged file could not be moved, saving would write over it, so saving
                // stops.
                this.canSave = false; // don't overwrite a file we failed to read
                this.ErrorMessage = L.T("Non riesco a leggere i movimenti. Le modifiche non verranno salvate.");
            }
        }
    }

    /// <summary>Hands the ledger to the disk writer; a failed write is shown on the ui thread.</summary>
    private void Persist()
    {
        // The demo, a store that must not be overwritten, and an unsaved model write nothing.
        if (this.IsDemo || !this.canSave || this.store is null) return;
        this.disk.Enqueue(
            new DiskWriter.Save(this.ledger, this.store, this.AttachmentCleanup, this.unsavedAttachments.ToList()),
            message => this.dispatcher.BeginInvoke(new Action(() => this.ErrorMessage = message)));
        this.UpdateSalaryNotification();
        // Alerts are checked after every save, so new ones notify without waiting for the next
        // launch.
        this.NotifyNewAlerts();
    }

    partial void OnDraftChanged(TransactionDraft? value)
    {
        // Closing the editor, by saving or cancelling, forgets the unsaved list; files it held
        // that no movement uses become orphans for the next cleanup.
        if (value is null) this.unsavedAttachments = [];
    }

    private sealed record SearchResult(TransactionFilter Filter, int Revision, long Clock, List<Transaction> Items);
}
