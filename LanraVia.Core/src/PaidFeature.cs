namespace LanraVia.Core;

/// <summary>A feature the free edition does not include — the +Pro / +Advanced features.</summary>
public enum PaidFeature
{
    /// <summary>+Pro — import transactions from a CSV file.</summary>
    CsvImport,

    /// <summary>+Pro — export transactions as a CSV file.</summary>
    CsvExport,

    /// <summary>+Pro — create and edit custom categories.</summary>
    CustomCategories,

    /// <summary>+Pro — set and remove monthly budgets.</summary>
    Budgets,

    /// <summary>+Pro — search transactions.</summary>
    Search,

    /// <summary>+Pro — set up and contribute to savings goals.</summary>
    SavingsGoals,

    /// <summary>+Pro — use accounts beyond your one main account.</summary>
    MultipleAccounts,

    /// <summary>+Pro — set up recurring salary, bills and income.</summary>
    RecurringTransactions,

    /// <summary>+Pro — automatic categorization rules from descriptions.</summary>
    CategoryRules,
    /// <summary>
    /// Forecasts is the tenth member, so its implicit value is 9. The enum's values run from
    /// CsvImport at 0 to ManagedProfiles at 19. Inserting or moving a member above here changes
    /// this number and every later one.
    /// </summary>
    Forecasts,

    /// <summary>+Pro — when to expect your next salary.</summary>
    SalaryReminder,

    /// <summary>+Advanced — log unemployment periods.</summary>
    Unemployment,

    /// <summary>+Pro — record transfers between your own accounts.</summary>
    Transfers,

    /// <summary>+Pro — track net worth: assets, liabilities, debts.</summary>
    NetWorth,

    /// <summary>+Pro — track subscriptions and their total cost.</summary>
    Subscriptions,

    /// <summary>Smart alerts over unusual spending, low balances and more.</summary>
    SmartAlerts,

    /// <summary>+Pro — record shared, borrowed and lent expenses.</summary>
    SharedExpenses,

    /// <summary>+Pro — set custom exchange rates between currencies.</summary>
    MultiCurrency,

    /// <summary>+Advanced — "what if" scenarios that shape a forecast.</summary>
    Scenarios,

    /// <summary>+Pro — manage more than one person or household profile.</summary>
    ManagedProfiles
}
