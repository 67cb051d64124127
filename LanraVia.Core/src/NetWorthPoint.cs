namespace LanraVia.Core;

/// <summary>A dated reading of your net worth — one row in your worth history.</summary>
public sealed record NetWorthPoint(DateTime Date, NetWorth Value);
