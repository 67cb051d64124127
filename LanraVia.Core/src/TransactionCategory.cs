using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A transaction category with an id, a display name, an SF Symbol and the kind it applies to.
/// </summary>
public sealed record TransactionCategory(string Id, string Name, string Symbol, TransactionKind Kind)
{
    /// <summary>The id prefix marking a category the user added, as opposed to one of <see cref="Defaults"/>.</summary>
    internal const string CustomPrefix = "custom-";

    /// <summary>Sentinel category id marking a transfer between two accounts.</summary>
    public const string TransferId = "giroconto";

    /// <summary>Id of the default salary category.</summary>
    public const string SalaryId = "stipendio";

    /// <summary>The sentinel category used by transfers, which have no real category. Named in the active language.</summary>
    public static TransactionCategory Transfer =>
        new(TransferId, L.T("Giroconto"), "arrow.left.arrow.right", TransactionKind.Expense);

    /// <summary>Whether the category was added by the user, as opposed to one of the defaults.</summary>
    public bool IsCustom => Id.StartsWith(CustomPrefix, StringComparison.Ordinal);

    /// <summary>The default overflow category for a kind, the "other" of the defaults.</summary>
    public static string FallbackId(TransactionKind kind) =>
        kind == TransactionKind.Expense ? "altre-uscite" : "altre-entrate";

    /// <summary>Symbol choices offered for custom categories.</summary>
    public static readonly IReadOnlyList<string> SymbolChoices =
    [
        "cart", "bag", "basket", "house", "bolt", "drop", "flame", "wifi", "phone", "car",
        "fuelpump", "bus", "tram", "airplane", "bicycle", "fork.knife", "cup.and.saucer",
        "wineglass", "theatermasks", "film", "gamecontroller", "music.note", "book", "graduationcap",
        "cross.case", "pills", "heart", "pawprint", "leaf", "tshirt", "scissors", "gift",
        "creditcard", "banknote", "building.columns", "briefcase", "hammer", "wrench.and.screwdriver",
        "figure.run", "sparkles", "star", "tag"
    ];

    // Cached per language: the localized names come from L.T, so they must be
    // rebuilt when the language changes, and only then.
    private static IReadOnlyList<TransactionCategory>? DefaultsCache;
    /// <summary>
    /// The language that DefaultsCache was built for; MakeDefaults sets it while it builds the
    /// list.
    /// </summary>
    private static string? DefaultsLanguage;

    /// <summary>The default category list, named in the active language.</summary>
    public static IReadOnlyList<TransactionCategory> Defaults
    {
        get
        {
            // The list is rebuilt whenever L.Language differs from the language it was built for,
            // so each default name follows the current language.
            if (DefaultsCache == null || DefaultsLanguage != L.Language) DefaultsCache = MakeDefaults();
            return DefaultsCache;
        }
    }

    /// <summary>
    /// The ids here are stored in transactions and stay fixed whatever the language; only the names
    /// go through L.T. FallbackId relies on "altre-uscite" and "altre-entrate" being in this list.
    /// </summary>
    private static IReadOnlyList<TransactionCategory> MakeDefaults()
    {
        // The language is recorded before the names are looked up, so the cache and its language
        // always get set together.
        DefaultsLanguage = L.Language;
        return
        [
            new("spesa", L.T("Spesa alimentare"), "cart", TransactionKind.Expense),
            new("casa", L.T("Casa"), "house", TransactionKind.Expense),
            new("bollette", L.T("Bollette"), "bolt", TransactionKind.Expense),
            new("trasporti", L.T("Trasporti"), "car", TransactionKind.Expense),
            new("ristoranti", L.T("Ristoranti e bar"), "fork.knife", TransactionKind.Expense),
            new("svago", L.T("Svago"), "theatermasks", TransactionKind.Expense),
            new("abbonamenti", L.T("Abbonamenti"), "repeat", TransactionKind.Expense),
            new("salute", L.T("Salute"), "cross.case", TransactionKind.Expense),
            new("abbigliamento", L.T("Abbigliamento"), "tshirt", TransactionKind.Expense),
            new("altre-uscite", L.T("Altre uscite"), "ellipsis.circle", TransactionKind.Expense),
            new(SalaryId, L.T("Stipendio"), "briefcase", TransactionKind.Income),
            new("disoccupazione", L.T("Indennità di disoccupazione"), "person.badge.clock", TransactionKind.Income),
            new("altre-entrate", L.T("Altre entrate"), "plus.circle", TransactionKind.Income)
        ];
    }

    /// <summary>Serialise to a transactions archive entry.</summary>
    public JsonObject ToJson()
    {
        // The name is stored as it is at save time, so a default category saved to an archive
        // keeps the language it had when written.
        return J.Obj(
            ("id", J.Str(Id)), ("name", J.Str(Name)), ("symbol", J.Str(Symbol)),
            ("kind", J.Str(TransactionKinds.ToText(Kind))));
    }

    /// <summary>Parse a category from its archive entry.</summary>
    public static TransactionCategory FromJson(JsonObject json)
    {
        return new(
            J.ReqStr(json, "id"), J.ReqStr(json, "name"), J.ReqStr(json, "symbol"),
            TransactionKinds.Parse(J.ReqStr(json, "kind")));
    }
}
