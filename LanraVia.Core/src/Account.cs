using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A bank account, card or wallet. Every ledger has the main account, «principale», which
/// movements without an account belong to and which cannot be deleted.
/// </summary>
public sealed record Account(string Id, string Name, string Symbol, decimal OpeningBalance, decimal? LowBalanceThreshold)
{
    public const string MainId = "principale";

    /// <summary>The main account as a new ledger has it.</summary>
    public static Account Main => new(MainId, L.T("Conto principale"), "building.columns", 0, null);

    public bool IsMain => Id == MainId;

    /// <summary>Symbol choices offered for an account.</summary>
    public static readonly IReadOnlyList<string> SymbolChoices =
    [
        "building.columns", "creditcard", "banknote", "wallet.bifold", "eurosign.circle", "bitcoinsign.circle",
        "house", "briefcase", "car", "gift", "star", "heart", "bag", "cart", "airplane", "graduationcap",
        "umbrella", "sailboat"
    ];

    public JsonObject ToJson() => J.Obj(
        ("id", J.Str(Id)), ("name", J.Str(Name)), ("symbol", J.Str(Symbol)),
        ("openingBalance", J.Amount(OpeningBalance)), ("lowBalanceThreshold", J.OptAmount(LowBalanceThreshold)));

    public static Account FromJson(JsonObject json) => new(
        J.ReqStr(json, "id"), J.ReqStr(json, "name"), J.GetStr(json, "symbol") ?? "building.columns",
        J.GetAmount(json, "openingBalance") ?? 0, J.GetAmount(json, "lowBalanceThreshold"));
}
