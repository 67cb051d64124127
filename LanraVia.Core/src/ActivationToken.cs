using System.Text.Json.Nodes;
using LanraVia.Core;

namespace LanraVia.Core;

/// <summary>What an activation token certifies: that that license was activated on that device, signed by the service.</summary>
public sealed record Activation(Guid LicenseId, string Device, DateTime ActivatedAt)
{
    /// <summary>
    /// Keys and their order are signed bytes, as in LicenseInfo.ToJson.
    /// </summary>
    internal JsonObject ToJson() => J.Obj(
        ("l", J.Id(LicenseId)),
        ("d", J.Str(Device)),
        ("t", Signed.Seconds(ActivatedAt)));

    internal static Activation FromJson(JsonObject json) => new(
        J.ReqId(json, "l"),
        J.ReqStr(json, "d"),
        Signed.Date(json, "t") ?? throw new FormatException("Manca la data"));
}

/// <summary>
/// Activation token (format STA1) produced by the service on activation. It can be
/// verified without calling the service, and ties the activation to license and device.
/// </summary>
public static class ActivationToken
{
    internal const string Prefix = "STA1-";

    public static string Issue(Activation activation, byte[] privateKey) => Signed.Issue(Prefix, activation.ToJson(), privateKey);

    /// <summary>
    /// Verifies the token of an activation. It must be signed by the service and refer to exactly
    /// that license and that device: a valid token of one license is not a valid token of another.
    /// </summary>
    public static Activation Verify(string token, LicenseInfo license, string device, byte[]? publicKey = null)
    {
        // Tokens are verified with the same public key as licenses unless one is passed in.
        var payload = Signed.Open(token, Prefix, publicKey ?? LicenseKey.PublicKey,
            ErrorCode.ActivationMalformed, ErrorCode.ActivationInvalidSignature);

        Activation activation;
        try { activation = Activation.FromJson(Signed.Parse(payload)); }
        catch (Exception error) when (error is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        { throw CoreException.Of(ErrorCode.ActivationMalformed); }

        // License is checked before device, so a token for another license and device reports
        // ActivationOtherLicense.
        if (activation.LicenseId != license.Id) throw CoreException.Of(ErrorCode.ActivationOtherLicense);
        // Ordinal, case-sensitive comparison: the device passed in must match the signed code
        // exactly.
        if (activation.Device != device) throw CoreException.Of(ErrorCode.ActivationOtherDevice);
        return activation;
    }
}
