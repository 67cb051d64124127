using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LanraVia.Core;

/// <summary>
/// Common mechanism of the signed tokens: a JSON object, its Ed25519 signature and
/// the format <c>PREFIX-base64payload.base64signature</c>. Here are the small things in common
/// between LicenseKey and ActivationToken, without exposing the details of the envelope.
/// </summary>
internal static class Signed
{
    /// <summary>
    /// Time as seconds since the epoch: an integer if the value is whole, otherwise a decimal.
    /// The JSON is what is signed, so the same moment must always produce the same bytes.
    /// </summary>
    public static JsonNode Seconds(DateTime date) =>
        Cal.ToUnixSeconds(date) is var seconds && seconds == Math.Floor(seconds)
            ? JsonValue.Create((long)seconds)
            : JsonValue.Create(seconds);

    /// <summary>
    /// Time read as number of seconds from the epoch. A missing field is not an error here:
    /// it is decided by the container (see, for example, a perpetual license).
    /// </summary>
    public static DateTime? Date(JsonObject json, string key) =>
        J.GetDouble(json, key) is { } seconds ? Cal.FromUnixSeconds(seconds) : null;

    public static JsonObject Parse(byte[] payload) =>
        JsonNode.Parse(payload) as JsonObject ?? throw new FormatException("Contenuto non valido");

    /// <summary>
    /// The private key is the 32 raw bytes read at offset 0.
    /// </summary>
    public static string Issue(string prefix, JsonObject content, byte[] privateKey)
    {
        // JsonObject preserves the order of insertion, and the compact one does not vary by culture:
        // the payload reproduces byte for byte, which is what the signature needs.
        var payload = Encoding.UTF8.GetBytes(content.ToJsonString(J.Compact));

        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);

        // Example: prefix "ST1-" gives "ST1-<payload>.<signature>", both base64url without
        // padding; the dot never occurs inside base64url, so Open can split on it.
        return prefix + Base64Url.Encode(payload) + "." + Base64Url.Encode(signer.GenerateSignature());
    }

    /// <summary>
    /// Opens a signed token: checks the format and the signature, and returns the raw payload.
    /// A malformed token and a wrong signature are reported with distinct codes.
    /// </summary>
    public static byte[] Open(string text, string prefix, byte[] publicKey,
                              ErrorCode malformed, ErrorCode invalidSignature)
    {
        // Whitespace is stripped from tokens too, so pasted line breaks are tolerated for both
        // formats.
        var clean = LicenseKey.Normalized(text);
        // Ordinal comparison: the prefix is case-sensitive, and a license key is rejected as a
        // token and vice versa.
        if (!clean.StartsWith(prefix, StringComparison.Ordinal)) throw CoreException.Of(malformed);

        // An extra or missing dot gives other than two parts and counts as malformed, not as a bad
        // signature.
        var parts = clean[prefix.Length..].Split('.');
        byte[]? payload = null, signature = null;
        // Decode returns null on bad base64, so both parts must decode before the signature is
        // checked.
        if (parts.Length == 2) (payload, signature) = (Base64Url.Decode(parts[0]), Base64Url.Decode(parts[1]));
        if (payload is null || signature is null) throw CoreException.Of(malformed);

        if (!IsValidSignature(signature, payload, publicKey))
            throw CoreException.Of(invalidSignature);

        return payload;
    }

    public static bool IsValidSignature(byte[] signature, byte[] payload, byte[] publicKey)
    {
        // Ed25519 signatures are 64 bytes and public keys 32; other lengths fail here without
        // reaching the library.
        if (signature.Length != 64 || publicKey.Length != 32) return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException) { return false; } // chiavi non valide: trattate come firma sbagliata
    }
}

/// <summary>Base64url (RFC 4648 §5), without padding: the form that goes inside a key or a token.</summary>
public static class Base64Url
{
    /// <summary>
    /// Example: bytes FB FF encode to "+/8=" in base64, which becomes "-_8".
    /// </summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data)
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Decodes base64url (also standard base64, symmetrically) restoring padding.</summary>
    public static byte[]? Decode(string text)
    {
        // Standard base64 input maps onto itself here, so either alphabet decodes.
        var standard = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 6 gets (4 - 2) % 4 = 2 signs, length 8 gets (4 - 0) %
        // 4 = 0.
        standard += new string('=', (4 - standard.Length % 4) % 4);
        try { return Convert.FromBase64String(standard); }
        catch (FormatException) { return null; }
    }
}

/// <summary>Ed25519 signing keys (32 raw bytes). Only the service has the private one.</summary>
public static class Ed25519Keys
{
    /// <summary>A couple just generated: the one for the service, and the public one to be bundled with the application.</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) Generate()
    {
        // SecureRandom makes a new key on every call; the private half must be kept, as it cannot
        // be rebuilt.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (key.GetEncoded(), key.GeneratePublicKey().GetEncoded());
    }

    /// <summary>
    /// Lets a stored private key be checked against the public key bundled in PublicKeyBase64.
    /// </summary>
    public static byte[] PublicKeyFor(byte[] privateKey) => new Ed25519PrivateKeyParameters(privateKey, 0)
        .GeneratePublicKey().GetEncoded();
}
