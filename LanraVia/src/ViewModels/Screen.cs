using System.Windows;
using LanraVia.Core;
using LanraVia.Infrastructure;

namespace LanraVia.ViewModels;

/// <summary>
/// Top-level screens of the ledger; each member names one main view.
/// </summary>
public enum Screen
{
    Transactions, Charts, Alerts, Search, SavedSearch, Budgets, Goals, Recurring, Scenarios,
    Accounts, Wealth, Subscriptions, Shared, Categories, Rules, Work
}

/// <summary>
/// Kind of a new transaction (expense/income/transfer).
/// </summary>
public enum NewTransactionKind { Expense, Income, Transfer }
