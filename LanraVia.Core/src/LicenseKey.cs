using LanraVia.Core;

namespace LanraVia.Core;

/// <summary>
/// The license key (format ST1), in the same manner as the activation token.
/// Issue and verification work locally, without any online confirmation at the
/// moment of use; the expiration date, if present, is checked against the clock.
/// </summary>
public static class LicenseKey
{
    internal const string Prefix = "ST1-";

    /// <summary>Public key bundled with the application: it verifies licenses, it does not issue them.</summary>
    internal const string PublicKeyBase64 = "o790IFGVYUvHqrTWH0beC/WydP5KZ1qIuP6yNeHVafw=";

    /// <summary>
    /// Public key of LanraVia. It remains here even when the service should stop:
    /// licenses and signed activations must continue to verify.
    /// </summary>
    public static byte[] PublicKey => Convert.FromBase64String(PublicKeyBase64);

    /// <summary>Key without whitespace: spaces and line breaks picked up while copying are tolerated.</summary>
    public static string Normalized(string key) => new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Issues a license key, signed with the service's private key.</summary>
    public static string Issue(LicenseInfo info, byte[] privateKey) => Signed.Issue(Prefix, info.ToJson(), privateKey);

    /// <summary>
    /// Verifies a license key and returns its content. The check includes that it
    /// is about a paid plan (the Free plan does not need a license) and that it has not expired.
    /// </summary>
    public static LicenseInfo Verify(string key, byte[]? publicKey = null, DateTime? now = null)
    {
        // Format and signature are checked before any JSON is parsed, so unsigned content never
        // reaches FromJson.
        var payload = Signed.Open(key, Prefix, publicKey ?? PublicKey,
            ErrorCode.LicenseMalformed, ErrorCode.LicenseInvalidSignature);

        LicenseInfo info;
        // Parse and field errors all collapse into LicenseMalformed; other exception types still
        // propagate.
        try { info = LicenseInfo.FromJson(Signed.Parse(payload)); }
        catch (Exception error) when (error is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        { throw CoreException.Of(ErrorCode.LicenseMalformed); }

        // The Free check comes before expiry, so an expired Free key reports LicenseFreeEdition.
        if (!Editions.IsPaid(info.Edition)) throw CoreException.Of(ErrorCode.LicenseFreeEdition);
        // Expiry is strict: a license whose ExpiresAt equals now still verifies. The now parameter
        // lets callers fix the clock.
        if (info.ExpiresAt is { } expires && expires < (now ?? Cal.Now))
            throw CoreException.Of(ErrorCode.LicenseExpired, expires);
        return info;
    }
}
