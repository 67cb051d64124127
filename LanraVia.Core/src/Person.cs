using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>A person that can be associated with expenses (the owner of a card).</summary>
public sealed record Person(Guid Id, string Name)
{
    /// <summary>
    /// Generates a fresh identifier, so people with the same name remain distinct.
    /// </summary>
    public Person(string name) : this(Guid.NewGuid(), name)
    {
    }

    public JsonObject ToJson() => J.Obj(("id", J.Id(Id)), ("name", J.Str(Name)));

    /// <summary>
    /// Both fields are required; a missing id or name is handled by the J.Req helpers instead of
    /// defaulting.
    /// </summary>
    public static Person FromJson(JsonObject json) => new(J.ReqId(json, "id"), J.ReqStr(json, "name"));
}
