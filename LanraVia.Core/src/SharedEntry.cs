/*
 * Converts two kinds of shared record to and from JSON objects through the J helpers. PersonShare
 * pairs a person id with an amount. SharedEntry adds an id, a kind, a date and a note, and stores
 * the kind as a fixed text code. ToJson and FromJson use the same keys.
 */
using System.Text.Json.Nodes;

namespace LanraVia.Core;

public sealed record PersonShare(Guid PersonId, decimal Amount)
{
    public JsonObject ToJson() => J.Obj(
        ("personID", J.Id(PersonId)),
        ("amount", J.Amount(Amount)));

    public static PersonShare FromJson(JsonObject json)
        => new(J.ReqId(json, "personID"), J.ReqAmount(json, "amount"));
}

public sealed record SharedEntry
{
    /// <summary>
    /// New entries get a fresh Guid. FromJson's initializer then replaces it with the stored id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid PersonId { get; init; }
    public SharedEntryKind Kind { get; init; }
    public decimal Amount { get; init; }
    public DateTime Date { get; init; }
    public string Note { get; init; } = "";

    /// <summary>
    /// Any kind other than the two named here is written as "theyPaidForMe".
    /// </summary>
    public static string KindText(SharedEntryKind kind) => kind switch
    {
        SharedEntryKind.PaymentReceived => "paymentReceived",
        SharedEntryKind.PaymentMade => "paymentMade",
        _ => "theyPaidForMe",
    };

    /// <summary>
    /// This is the inverse of KindText, but it has no fallback: unrecognised text throws
    /// FormatException instead of picking a kind.
    /// </summary>
    public static SharedEntryKind ParseKind(string text) => text switch
    {
        "paymentReceived" => SharedEntryKind.PaymentReceived,
        "paymentMade" => SharedEntryKind.PaymentMade,
        "theyPaidForMe" => SharedEntryKind.TheyPaidForMe,
        _ => throw new FormatException("Tipo sconosciuto: " + text),
    };

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)),
        ("personID", J.Id(PersonId)),
        ("kind", J.Str(KindText(Kind))),
        ("amount", J.Amount(Amount)),
        ("date", J.Date(Date)),
        ("note", J.Str(Note)));

    /// <summary>
    /// Every field except note is read with a Req helper. Note falls back to an empty string when
    /// GetStr returns null.
    /// </summary>
    public static SharedEntry FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        PersonId = J.ReqId(json, "personID"),
        Kind = ParseKind(J.ReqStr(json, "kind")),
        Amount = J.ReqAmount(json, "amount"),
        Date = J.ReqDate(json, "date"),
        Note = J.GetStr(json, "note") ?? "",
    };
}
