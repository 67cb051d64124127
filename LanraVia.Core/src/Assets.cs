namespace LanraVia.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>Una valutazione nel tempo, usata per l'andamento di un bene.</summary>
public sealed record Valuation(DateTime Date, decimal Value)
{
    public JsonObject ToJson() => J.Obj(("date", J.Date(Date)), ("value", J.Amount(Value)));

    public static Valuation FromJson(JsonObject json) =>
        new(J.ReqDate(json, "date"), J.ReqAmount(json, "value"));
}

/// <summary>Un bene (immobile, veicolo...) con le sue stime di valore nel tempo.</summary>
public sealed record Asset : IEquatable<Asset>
{
    public Asset(Guid? id = null, string name = "", string symbol = "house",
        IEnumerable<Valuation>? valuations = null)
    {
        Id = id ?? Guid.NewGuid();
        Name = name;
        Symbol = symbol;
        // Valuations are kept sorted by date, which ValueAt and CurrentValue rely on.
        Valuations = (valuations ?? Array.Empty<Valuation>()).OrderBy(item => item.Date).ToList();
    }

    public Guid Id { get; init; }
    public string Name { get; init; }
    public string Symbol { get; init; }
    public IReadOnlyList<Valuation> Valuations { get; init; }

    /// <summary>
    /// Valuations are compared element by element, so two assets with the same estimates in the
    /// same order are equal.
    /// </summary>
    public bool Equals(Asset? other) => other is not null && Id == other.Id
        && Name == other.Name && Symbol == other.Symbol && Seq.Eq(Valuations, other.Valuations);

    /// <summary>
    /// The hash leaves out valuations, which stays consistent with Equals since equal assets share
    /// these fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, Symbol);

    /// <summary>Valore alla data: l'ultima stima non successiva, altrimenti zero.</summary>
    public decimal ValueAt(DateTime date) =>
        Valuations.LastOrDefault(item => item.Date <= date)?.Value ?? 0m;

    /// <summary>
    /// The last item is the latest-dated valuation only because the constructor sorts.
    /// </summary>
    public decimal CurrentValue => Valuations.Count > 0 ? Valuations[^1].Value : 0m;

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("name", J.Str(Name)), ("symbol", J.Str(Symbol)),
        ("valuations", J.Arr(Valuations, item => item.ToJson())));

    /// <summary>
    /// The valuations go through the constructor, so they are sorted by date whatever the file order.
    /// </summary>
    public static Asset FromJson(JsonObject json) => new(J.ReqId(json, "id"), J.ReqStr(json, "name"),
        J.GetStr(json, "symbol") ?? "house", J.GetList(json, "valuations", Valuation.FromJson));
}
