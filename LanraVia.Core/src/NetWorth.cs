namespace LanraVia.Core;


/// <summary>Il patrimonio netto in un dato momento: conti + beni - debiti.</summary>
public sealed record NetWorth(decimal Accounts, decimal Assets, decimal Debts)
{
    /// <summary>
    /// Debts are subtracted, so it can be negative.
    /// </summary>
    public decimal Total => Accounts + Assets - Debts;
}
