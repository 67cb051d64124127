using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>The data of a license, exactly as it appears inside the key.</summary>
/// <param name="Id">Unique identifier: the link between license and activation.</param>
/// <param name="Edition">Variant of the product.</param>
/// <param name="Holder">Holder's name.</param>
/// <param name="Email">E-mail of the holder; optional.</param>
/// <param name="IssuedAt">Date of issue.</param>
/// <param name="ExpiresAt">Expiration; absence of a value indicates a perpetual license.</param>
/// <param name="Seats">Number of devices allowed at the same time; at least 1.</param>
public sealed record LicenseInfo
{
    /// <summary>
    /// A fresh identifier per instance; FromJson replaces it with the one read from the key, so
    /// only newly issued licenses get a new Guid.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public Edition Edition { get; init; }

    public string Holder { get; init; } = "";

    public string? Email { get; init; }

    public DateTime IssuedAt { get; init; }

    /// <summary>Absent = perpetual license: there is no expiration date, full-stop.</summary>
    public DateTime? ExpiresAt { get; init; }

    public int Seats { get; init; } = 1;

    /// <summary>Day on which the license expires; empty for perpetual licenses.</summary>
    public string? ExpiryDay =>
        ExpiresAt is { } expires ? FormatDay(expires) : null;

    /// <summary>
    /// Date in the long format of the platform, always in UTC to avoid that the day
    /// of expiration fluctuates depending on the time zone of the verifier.
    /// </summary>
    public static string FormatDay(DateTime date) => Fmt.DateLong(Cal.ToUtc(date));

    /// <summary>
    /// Field names and their order are part of the signed bytes: renaming or reordering them
    /// changes every signature issued from here on.
    /// </summary>
    internal JsonObject ToJson() => J.Obj(
        ("i", J.Id(Id)),
        ("e", J.Int((int)Edition)),
        ("h", J.Str(Holder)),
        ("m", J.OptStr(Email)),
        ("t", Signed.Seconds(IssuedAt)),
        ("x", ExpiresAt is { } expires ? Signed.Seconds(expires) : null),
        ("n", J.Int(Seats)));

    /// <summary>
    /// Throws FormatException on a missing or out-of-range field; LicenseKey.Verify turns that into
    /// LicenseMalformed.
    /// </summary>
    internal static LicenseInfo FromJson(JsonObject json)
    {
        var edition = J.GetInt(json, "e") ?? throw new FormatException("Manca il piano");
        // Only edition values 0 to 2 are accepted, so adding an Edition member also needs this
        // bound raised.
        if (edition is < 0 or > 2) throw new FormatException("Piano sconosciuto");

        var info = new LicenseInfo
        {
            Id = J.ReqId(json, "i"),
            Edition = (Edition)edition,
            Holder = J.ReqStr(json, "h"),
            Email = J.GetStr(json, "m"),
            IssuedAt = Signed.Date(json, "t") ?? throw new FormatException("Manca la data"),
            ExpiresAt = Signed.Date(json, "x"),
            Seats = Math.Max(1, J.GetInt(json, "n") ?? 1),
        };
        return info;
    }
}
