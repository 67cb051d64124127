using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A single entry in a goal's progress log. A positive deposit adds to
/// the goal's saved amount; a negative one withdraws from it.
/// </summary>
public sealed record Contribution(
    Guid Id,
    DateTime Date,
    decimal Amount,
    string Note = "") {
    /// <summary>
    /// This overload gives each new entry a fresh id; the primary constructor is kept for FromJson,
    /// which must preserve stored ids.
    /// </summary>
    public Contribution(DateTime date, decimal amount, string note = "")
        : this(Guid.NewGuid(), date, amount, note) { }

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)),
        ("date", J.Date(Date)),
        ("amount", J.Amount(Amount)),
        ("note", J.Str(Note)));

    /// <summary>
    /// A missing amount reads as 0, so a stored entry always loads even though ZeroContribution
    /// rejects such an amount on input.
    /// </summary>
    public static Contribution FromJson(JsonObject json) => new(
        J.ReqId(json, "id"),
        J.ReqDate(json, "date"),
        J.GetAmount(json, "amount") ?? default,
        J.GetStr(json, "note") ?? "");
}
