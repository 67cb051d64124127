using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A search saved by the user: a <see cref="TransactionFilter"/> with a name.
/// The whole filter is stored as a single object (<see cref="Filter"/>).
/// </summary>
public sealed record SavedSearch(Guid Id, string Name, TransactionFilter Filter)
{
    /// <summary>
    /// Each call creates a new random identifier, so two searches with the same name and filter are
    /// still distinct records.
    /// </summary>
    public SavedSearch(string name, TransactionFilter filter) : this(Guid.NewGuid(), name, filter)
    {
    }

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)),
        ("name", J.Str(Name)),
        ("filter", Filter.ToJson()));

    /// <summary>
    /// A missing or non-object filter becomes the empty filter rather than failing, while id and
    /// name are required.
    /// </summary>
    public static SavedSearch FromJson(JsonObject json) => new(
        J.ReqId(json, "id"),
        J.ReqStr(json, "name"),
        json["filter"] is JsonObject filter ? TransactionFilter.FromJson(filter) : new TransactionFilter());
}
