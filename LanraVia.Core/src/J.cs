/*
 * Converts model values to and from System.Text.Json node trees. Writers turn ids into upper-case
 * hyphenated GUID text and dates and amounts into strings, and the Opt* variants return null so
 * that Obj stores the key with a JSON null. Readers are layered. GetStr and Number first check the
 * node's kind. The typed Get* readers parse the text those two return. The Req* readers wrap the
 * Get* readers and turn null into a FormatException. A key holding JSON null is not a JsonValue,
 * so every Get* reader treats it as absent, just like a missing key.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// JSON helpers shared by every ToJson/FromJson. Dates and amounts are written as the same text
/// Transaction.Write uses (Cal.ToIso, Dec.ToText), so node-based and direct readers agree.
/// Get* readers give null for a missing key or a value of another type; Req* readers throw
/// FormatException.
/// </summary>
internal static class J
{
    /// <summary>
    /// Shared, pre-built options. Pretty and Compact are for JsonSerializer calls and PrettyWriter
    /// is for a Utf8JsonWriter.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
    public static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };
    public static readonly JsonWriterOptions PrettyWriter = new() { Indented = true };

    // ---- writing ----

    public static JsonObject Obj(params (string Key, JsonNode? Value)[] pairs)
    {
        // Keys are assigned in order through the indexer, so a repeated key keeps its last value,
        // and a null value still adds the key.
        var json = new JsonObject();
        foreach (var (key, value) in pairs) json[key] = value;
        return json;
    }

    /// <summary>
    /// The mapped nodes are materialized into an array so that JsonArray's params constructor
    /// receives each node once.
    /// </summary>
    public static JsonArray Arr<T>(IEnumerable<T> items, Func<T, JsonNode?> map) => new(items.Select(map).ToArray());

    public static JsonNode Str(string text) => JsonValue.Create(text);
    public static JsonNode? OptStr(string? text) => text is null ? null : Str(text);
    /// <summary>
    /// The "D" format is 36 characters with hyphens; upper-casing it gives one spelling for every
    /// id written.
    /// </summary>
    public static string GuidText(Guid id) => id.ToString("D").ToUpperInvariant();
    public static JsonNode Id(Guid id) => Str(GuidText(id));
    public static JsonNode? OptId(Guid? id) => id is { } value ? Id(value) : null;
    public static JsonNode Date(DateTime date) => Str(Cal.ToIso(date));
    public static JsonNode? OptDate(DateTime? date) => date is { } value ? Date(value) : null;
    public static JsonNode Amount(decimal amount) => Str(Dec.ToText(amount));
    public static JsonNode? OptAmount(decimal? amount) => amount is { } value ? Amount(value) : null;
    public static JsonNode Int(int value) => JsonValue.Create(value);
    public static JsonNode Bool(bool value) => JsonValue.Create(value);

    // ---- reading ----

    public static string? GetStr(JsonObject json, string key) =>
        json[key] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    /// <summary>Whole numbers only: 3.5 or "3" read as absent.</summary>
    public static int? GetInt(JsonObject json, string key) =>
        Number(json, key) is { } text && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Number hands over the raw JSON literal, and NumberStyles.Float accepts exponents, so 1e3
    /// reads as 1000, while a quoted "1e3" is a string and reads as null.
    /// </summary>
    public static double? GetDouble(JsonObject json, string key) =>
        Number(json, key) is { } text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Only the true and false literals count; the string "true" or the number 1 read as null.
    /// </summary>
    public static bool? GetBool(JsonObject json, string key) => json[key] is JsonValue value
        ? value.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
        : null;

    /// <summary>
    /// Guid.TryParse returns false for a null string, so a missing or non-string key gives null
    /// instead of an exception.
    /// </summary>
    public static Guid? GetId(JsonObject json, string key) => Guid.TryParse(GetStr(json, key), out var id) ? id : null;
    /// <summary>
    /// Dates and amounts are read from the same string form that Date and Amount write, so a node
    /// that is not a string never reaches the parser.
    /// </summary>
    public static DateTime? GetDate(JsonObject json, string key) => Cal.FromIso(GetStr(json, key));
    public static decimal? GetAmount(JsonObject json, string key) => Dec.Parse(GetStr(json, key));

    /// <summary>The objects of an array, each read with <paramref name="read"/>; a missing array is empty.</summary>
    public static List<T> GetList<T>(JsonObject json, string key, Func<JsonObject, T> read) =>
        json[key] is JsonArray array
            ? array.Select(item => read(item as JsonObject ?? throw new FormatException($"{key}: oggetto atteso"))).ToList()
            : [];

    /// <summary>The strings of an array; other values are skipped.</summary>
    public static List<string> GetStrings(JsonObject json, string key) =>
        json[key] is JsonArray array
            ? array.OfType<JsonValue>().Where(item => item.GetValueKind() == JsonValueKind.String).Select(item => item.GetValue<string>()).ToList()
            : [];

    /// <summary>
    /// Each Req* reader throws the same message whether the key is missing or its value failed to
    /// parse.
    /// </summary>
    public static string ReqStr(JsonObject json, string key) => GetStr(json, key) ?? throw Missing(key);
    public static Guid ReqId(JsonObject json, string key) => GetId(json, key) ?? throw Missing(key);
    public static DateTime ReqDate(JsonObject json, string key) => GetDate(json, key) ?? throw Missing(key);
    public static decimal ReqAmount(JsonObject json, string key) => GetAmount(json, key) ?? throw Missing(key);

    private static FormatException Missing(string key) => new($"Manca «{key}» o non è valido");

    /// <summary>
    /// ToJsonString returns the literal as written, so each caller parses it with its own rules: -7
    /// gives "-7", which GetInt reads as -7, while 3.5 gives "3.5", which int.TryParse rejects.
    /// </summary>
    private static string? Number(JsonObject json, string key) =>
        json[key] is JsonValue value && value.GetValueKind() == JsonValueKind.Number ? value.ToJsonString() : null;
}
