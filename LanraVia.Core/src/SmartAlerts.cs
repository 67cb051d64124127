using System.Text.Json.Nodes;

namespace LanraVia.Core;

public enum AlertKind
{
    /// <summary>Expense far above the average of the same category.</summary>
    UnusualSpending,
    /// <summary>Two expenses of the same amount, with the same note, close to each other.</summary>
    PossibleDuplicate,
    /// <summary>The bank balance goes below the low balance threshold.</summary>
    LowBalance,
    /// <summary>The forecast for the current month ends in the red.</summary>
    NegativeForecast
}

public static class AlertKinds
{
    /// <summary>
    /// Any value outside the first three names is written as negativeForecast.
    /// </summary>
    public static string ToText(this AlertKind kind) => kind switch
    {
        AlertKind.UnusualSpending => "unusualSpending",
        AlertKind.PossibleDuplicate => "possibleDuplicate",
        AlertKind.LowBalance => "lowBalance",
        _ => "negativeForecast",
    };

    /// <summary>Null for an unknown name: unknown codes are ignored.</summary>
    public static AlertKind? Parse(string text) => text switch
    {
        "unusualSpending" => AlertKind.UnusualSpending,
        "possibleDuplicate" => AlertKind.PossibleDuplicate,
        "lowBalance" => AlertKind.LowBalance,
        "negativeForecast" => AlertKind.NegativeForecast,
        _ => null,
    };

    /// <summary>
    /// This list is the default enabled set and the set of kinds settings can hold.
    /// </summary>
    public static readonly IReadOnlyList<AlertKind> All =
        [AlertKind.UnusualSpending, AlertKind.PossibleDuplicate,
         AlertKind.LowBalance, AlertKind.NegativeForecast];
}

public sealed record SmartAlert(string Id, AlertKind Kind, string Title, string Message,
    IReadOnlyList<Guid> TransactionIds);

public sealed record AlertSettings
{
    /// <summary>By default all types are active; the set contains the enabled ones.</summary>
    public IReadOnlySet<AlertKind> Enabled { get; init; }
        = AlertKinds.All.ToHashSet();

    /// <summary>
    /// The hash is only the count so that sets equal in content but stored in a different order
    /// hash the same, matching the set-based equality below.
    /// </summary>
    public override int GetHashCode() => Enabled.Count;
    public bool Equals(AlertSettings? other) =>
        other is not null && Enabled.SetEquals(other.Enabled);

    public JsonObject ToJson() => J.Obj(
        ("enabled", J.Arr(Enabled.Select(k => k.ToText()).Order(StringComparer.Ordinal), J.Str)));

    public static AlertSettings FromJson(JsonObject json)
    {
        // key absent = defaults (all active); exists = exactly the contained set
        if (json["enabled"] is not JsonArray) return new AlertSettings();
        // Unrecognized names are dropped, so an empty or all-unknown array turns every alert off
        // rather than restoring the defaults.
        return new AlertSettings
        {
            Enabled = J.GetStrings(json, "enabled")
                .Select(AlertKinds.Parse).OfType<AlertKind>().ToHashSet()
        };
    }
}
