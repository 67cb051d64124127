/*
 * Defines the row type for a shared history and the text codes for transaction kinds.
 */
namespace LanraVia.Core;

public sealed record SharedHistoryItem(Guid Id, DateTime Date, string Description, decimal Effect);

public static class TransactionKinds
{
    /// <summary>
    /// Any kind other than Income is written as "expense". Parse, by contrast, throws on unknown
    /// text.
    /// </summary>
    public static string ToText(this TransactionKind kind)
        => kind == TransactionKind.Income ? "income" : "expense";

    public static TransactionKind Parse(string text) => text switch
    {
        "income" => TransactionKind.Income,
        "expense" => TransactionKind.Expense,
        _ => throw new FormatException("Tipo di movimento sconosciuto: " + text),
    };
}
