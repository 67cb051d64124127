/*
 * Profiles are immutable records with an id, kind, names and creation time, written to JSON with
 * the kind as "person" or "household". ProfileList sorts profiles by creation date when built and
 * keeps them in a private list. Add and Update both pass the profile through Validated, which
 * trims names, clears a household's first name and rejects empty, over-long or duplicate names.
 * The profile limit is applied by list position, so the earliest profiles stay usable.
 */
using System.Text.Json.Nodes;

namespace LanraVia.Core;

public static class ProfileKinds
{
    /// <summary>
    /// Any kind other than Household is written as "person".
    /// </summary>
    public static string ToText(this ProfileKind kind) =>
        kind == ProfileKind.Household ? "household" : "person";

    /// <summary>
    /// Null or unknown text gives null, which FromJson turns into a FormatException.
    /// </summary>
    public static ProfileKind? Parse(string? text) => text switch
    {
        "person" => ProfileKind.Person,
        "household" => ProfileKind.Household,
        _ => null
    };
}

/// <summary>Profile managed locally inside the plan; persistable to disk.</summary>
public sealed record ManagedProfile
{
    public ManagedProfile() { }

    /// <summary>Copy constructor used by <c>with</c> expressions.</summary>
    private ManagedProfile(ManagedProfile original) => (Id, Kind, FirstName, LastName, CreatedAt) =
        (original.Id, original.Kind, original.FirstName, original.LastName, original.CreatedAt);

    public Guid Id { get; init; } = Guid.NewGuid();

    public ProfileKind Kind { get; init; }

    public string FirstName { get; init; } = "";

    public string LastName { get; init; } = "";

    public DateTime CreatedAt { get; init; } = Cal.Now;

    /// <summary>Display name shown everywhere in the UI.</summary>
    public string DisplayName => Kind == ProfileKind.Household
        ? L.F("Famiglia %@", LastName)
        : $"{FirstName} {LastName}".Trim(' ', '\t');

    /// <summary>SF Symbol for the profile type.</summary>
    public string Symbol => Kind == ProfileKind.Household ? "house.fill" : "person.crop.circle.fill";

    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("kind", J.Str(Kind.ToText())), ("firstName", J.Str(FirstName)),
        ("lastName", J.Str(LastName)), ("createdAt", J.Date(CreatedAt)));

    /// <summary>
    /// Id, lastName and createdAt are required; a missing firstName loads as empty, as households
    /// store none.
    /// </summary>
    public static ManagedProfile FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "id"),
        Kind = ProfileKinds.Parse(J.GetStr(json, "kind")) ?? throw new FormatException("Tipo di gestione sconosciuto"),
        FirstName = J.GetStr(json, "firstName") ?? "",
        LastName = J.ReqStr(json, "lastName"),
        CreatedAt = J.ReqDate(json, "createdAt")
    };
}

/// <summary>Set of profiles of an installation, sorted by creation date.</summary>
public sealed class ProfileList
{
    private readonly List<ManagedProfile> profiles;

    public ProfileList(IEnumerable<ManagedProfile>? profiles = null)
    {
        // Sorting happens only here; Add appends at the end and Update replaces in place without
        // re-sorting.
        this.profiles = (profiles ?? []).OrderBy(profile => profile.CreatedAt).ToList();
    }

    public IReadOnlyList<ManagedProfile> Profiles => profiles;

    /// <summary>
    /// Only the list is new; the immutable profile records are shared with the original.
    /// </summary>
    public ProfileList Clone() => new(profiles);

    public ManagedProfile? Profile(Guid id) => profiles.Find(profile => profile.Id == id);

    /// <summary>
    /// Example: with three profiles and allowed 2, the first two in list order are returned; a
    /// negative allowed returns none.
    /// </summary>
    public List<ManagedProfile> Usable(int allowed) => profiles.Take(Math.Max(0, allowed)).ToList();

    public bool IsUsable(Guid id, int allowed) => Usable(allowed).Any(profile => profile.Id == id);

    public ManagedProfile Add(ManagedProfile profile, int allowed)
    {
        // The limit is checked before validation, so a full list reports the limit even for an
        // invalid profile.
        if (profiles.Count >= allowed) throw CoreException.Of(ErrorCode.ProfileLimitReached, allowed);
        var clean = Validated(profile);
        profiles.Add(clean);
        return clean;
    }

    public void Update(ManagedProfile profile)
    {
        var index = profiles.FindIndex(item => item.Id == profile.Id);
        if (index < 0) throw CoreException.Of(ErrorCode.ProfileNotFound);
        profiles[index] = Validated(profile);
    }

    public void Remove(Guid id) => profiles.RemoveAll(profile => profile.Id == id);

    private ManagedProfile Validated(ManagedProfile profile)
    {
        // Households get an empty first name, so their display name and length check depend only
        // on the last name.
        var clean = profile with
        {
            FirstName = profile.Kind == ProfileKind.Person ? profile.FirstName.Trim() : "",
            LastName = profile.LastName.Trim()
        };
        if (clean.Kind == ProfileKind.Person && clean.FirstName.Length == 0)
            throw CoreException.Of(ErrorCode.ProfileMissingFirstName);
        if (clean.LastName.Length == 0) throw CoreException.Of(ErrorCode.ProfileMissingLastName);
        if (clean.FirstName.Length > 60 || clean.LastName.Length > 60)
            throw CoreException.Of(ErrorCode.ProfileNameTooLong);
        // Folded comparison makes "Mario Rossi" and "mario rossi" duplicates; skipping the same Id
        // lets Update keep its own name.
        if (profiles.Any(item => item.Id != clean.Id &&
                Fmt.SameText(item.DisplayName, clean.DisplayName)))
            throw CoreException.Of(ErrorCode.ProfileDuplicate);
        return clean;
    }
}
