using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// A categorization rule: associates to notes containing a fragment (case insensitive)
/// a category.
/// </summary>
public sealed record CategoryRule(Guid Id, string Pattern, string CategoryId)
{
    /// <summary>
    /// Each rule built this way gets a fresh identity, so two rules with the same pattern and
    /// category stay distinct.
    /// </summary>
    public CategoryRule(string pattern, string categoryId) : this(Guid.NewGuid(), pattern, categoryId) { }

    /// <summary>True if the note contains the pattern; the empty pattern never matches.</summary>
    public bool Matches(string note)
    {
        // Trimming first means a pattern made only of spaces counts as empty and matches nothing.
        var pattern = Pattern.Trim();
        return pattern.Length > 0 && Fmt.ContainsText(note, pattern);
    }

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)),
        ("pattern", J.Str(Pattern)),
        ("categoryID", J.Str(CategoryId)));

    public static CategoryRule FromJson(JsonObject json) => new(
        J.ReqId(json, "id"), J.ReqStr(json, "pattern"), J.ReqStr(json, "categoryID"));
}
