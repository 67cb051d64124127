using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// Un addon di profili extra, legato a una licenza Advanced di cui vengono aggiunte altre
/// gestioni. Chi lo ha comprato lo inserisce nell'app e le gestioni disponibili aumentano.
/// </summary>
public sealed record ProfileAddonInfo
{
    /// <summary>Identificativo dell'addon.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>La licenza a cui l'addon è legato.</summary>
    public Guid LicenseId { get; init; }
    /// <summary>Quante gestioni aggiunge.</summary>
    public int Profiles { get; init; }
    /// <summary>Chi lo acquista.</summary>
    public string Holder { get; init; } = "";
    /// <summary>Quando è stato firmato.</summary>
    public DateTime IssuedAt { get; init; }

    /// <summary>
    /// The short keys "i", "l", "g", "h" and "t" are what gets signed, so FromJson must read the
    /// same names or existing keys stop verifying.
    /// </summary>
    internal JsonObject ToJson() => J.Obj(
        ("i", J.Id(Id)), ("l", J.Id(LicenseId)), ("g", J.Int(Profiles)),
        ("h", J.Str(Holder)), ("t", Signed.Seconds(IssuedAt)));

    /// <summary>
    /// A missing field throws FormatException, which Verify reports as a malformed addon rather
    /// than letting a default zero or empty value through.
    /// </summary>
    internal static ProfileAddonInfo FromJson(JsonObject json) => new()
    {
        Id = J.ReqId(json, "i"),
        LicenseId = J.ReqId(json, "l"),
        Profiles = J.GetInt(json, "g") ?? throw new FormatException("Manca il numero di gestioni"),
        Holder = J.ReqStr(json, "h"),
        IssuedAt = Signed.Date(json, "t") ?? throw new FormatException("Manca la data"),
    };
}

/// <summary>Chiave per l'addon di profili extra: lo stesso meccanismo delle licenze.</summary>
public static class ProfileAddonKey
{
    /// <summary>
    /// This prefix tells addon keys apart from licence keys, since both use the same signing scheme
    /// and public key.
    /// </summary>
    internal const string Prefix = "STG1-";

    /// <summary>Emette la chiave di un addon, firmata con la chiave privata.</summary>
    public static string Issue(ProfileAddonInfo info, byte[] privateKey) =>
        Signed.Issue(Prefix, info.ToJson(), privateKey);

    /// <summary>Verifica la chiave di un addon; se data la licenza, deve essere proprio quella.</summary>
    public static ProfileAddonInfo Verify(string key, LicenseInfo? license = null, byte[]? publicKey = null)
    {
        // The signature is checked before any JSON is read, so an unsigned body is never parsed.
        var body = Signed.Open(key, Prefix, publicKey ?? LicenseKey.PublicKey,
            ErrorCode.AddonMalformed, ErrorCode.AddonInvalidSignature);
        ProfileAddonInfo info;
        // Parsing failures of every kind end up as the same AddonMalformed error.
        try { info = ProfileAddonInfo.FromJson(Signed.Parse(body)); }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            throw CoreException.Of(ErrorCode.AddonMalformed);
        }
        // A signed key granting zero or negative profiles is also rejected as malformed.
        if (info.Profiles <= 0)
            throw CoreException.Of(ErrorCode.AddonMalformed);
        // Se si sa di quale licenza si tratta, se ne verificano anche il tipo e l'abbinamento,
        // così una gestione aggiunta nasce sempre da una licenza Advanced e non si trapianta
        // su un'altra licenza.
        if (license is not null)
        {
            // The edition is checked before the pairing, so a non-Advanced licence gets
            // AddonNeedsAdvanced even when the ids also differ.
            if (license.Edition != Edition.Advanced)
                throw CoreException.Of(ErrorCode.AddonNeedsAdvanced);
            if (info.LicenseId != license.Id)
                throw CoreException.Of(ErrorCode.AddonOtherLicense);
        }
        // Without a licence only the signature and the content are checked, not the pairing.
        return info;
    }
}
