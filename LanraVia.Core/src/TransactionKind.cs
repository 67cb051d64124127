namespace LanraVia.Core;

/// <summary>Whether an entry is money going out or money coming in.</summary>
public enum TransactionKind
{
    /// <summary>
    /// Expense is value 0, so default(TransactionKind) is Expense.
    /// </summary>
    Expense,
    Income
}
