/*
 * Covers issuing and verifying signed license keys, device activation tokens and profile add-on
 * keys, all with one Ed25519 pair generated for the class. Key verification checks signature,
 * expiry and edition. Activation verification checks device and license id. Add-on verification
 * checks edition, license id and profile count. Each failure surfaces as its own ErrorCode.
 */
namespace LanraVia.Tests;

public class LicenseTests
{
    /// <summary>
    /// One generated pair signs and verifies everything here, so results never depend on the
    /// product's built-in key.
    /// </summary>
    static readonly (byte[] PrivateKey, byte[] PublicKey) Keys = Ed25519Keys.Generate();
    static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0);

    /// <summary>
    /// The defaults are Advanced edition, issued ten days before Now, no expiry unless one is
    /// given, and two seats.
    /// </summary>
    static LicenseInfo Info(Edition edition = Edition.Advanced, DateTime? expires = null) =>
        new() { Edition = edition, Holder = "Anna Rossi", IssuedAt = Now.AddDays(-10), ExpiresAt = expires, Seats = 2 };

    static ErrorCode Code(Action action) => Assert.Throws<CoreException>(action).Code;

    [Fact]
    public void KeyIssuedAndActivatedOnThisDeviceVerifies()
    {
        var info = Info();
        var key = LicenseKey.Issue(info, Keys.PrivateKey);
        var verified = LicenseKey.Verify(key, Keys.PublicKey, Now);
        // Verify returns the decoded info, equal to what was issued.
        Assert.Equal(info, verified);
        Assert.True(new License(verified).Allows(PaidFeature.Scenarios));

        // The activation binds the license id to a device. Verifying it needs the already verified
        // license and the device id to expect.
        var token = ActivationToken.Issue(new Activation(info.Id, "DEVICE1", Now), Keys.PrivateKey);
        Assert.Equal("DEVICE1", ActivationToken.Verify(token, verified, "DEVICE1", Keys.PublicKey).Device);
    }

    [Fact]
    public void KeyRefusedWhenExpiredFreeTamperedOrMalformed()
    {
        Assert.Equal(ErrorCode.LicenseExpired, Code(() => LicenseKey.Verify(LicenseKey.Issue(Info(expires: Now.AddDays(-1)), Keys.PrivateKey), Keys.PublicKey, Now)));
        Assert.Equal(ErrorCode.LicenseFreeEdition, Code(() => LicenseKey.Verify(LicenseKey.Issue(Info(Edition.Base), Keys.PrivateKey), Keys.PublicKey, Now)));
        var other = Ed25519Keys.Generate();
        // The key is signed with a different pair, so the signature check fails.
        Assert.Equal(ErrorCode.LicenseInvalidSignature, Code(() => LicenseKey.Verify(LicenseKey.Issue(Info(), other.PrivateKey), Keys.PublicKey, Now)));
        Assert.Equal(ErrorCode.LicenseMalformed, Code(() => LicenseKey.Verify("ST1-abc", Keys.PublicKey, Now)));
        // The product's own public key never accepts a key made with the test's pair.
        Assert.Equal(ErrorCode.LicenseInvalidSignature, Code(() => LicenseKey.Verify(LicenseKey.Issue(Info(), Keys.PrivateKey), null, Now)));
    }

    [Fact]
    public void ActivationRefusedForAnotherDeviceOrLicence()
    {
        var info = Info();
        var token = ActivationToken.Issue(new Activation(info.Id, "DEVICE1", Now), Keys.PrivateKey);
        Assert.Equal(ErrorCode.ActivationOtherDevice, Code(() => ActivationToken.Verify(token, info, "DEVICE2", Keys.PublicKey)));
        // Info() creates a new license with its own Id, so the token's license id does not match.
        Assert.Equal(ErrorCode.ActivationOtherLicense, Code(() => ActivationToken.Verify(token, Info(), "DEVICE1", Keys.PublicKey)));
        // A license key passed where an activation token is expected does not have the token's
        // form.
        Assert.Equal(ErrorCode.ActivationMalformed, Code(() => ActivationToken.Verify(LicenseKey.Issue(info, Keys.PrivateKey), info, "DEVICE1", Keys.PublicKey)));
    }

    [Fact]
    public void ProfileAddonAddsProfilesToItsAdvancedLicence()
    {
        var info = Info();
        var addon = new ProfileAddonInfo { LicenseId = info.Id, Profiles = 2, Holder = "Anna Rossi", IssuedAt = Now };
        var verified = ProfileAddonKey.Verify(ProfileAddonKey.Issue(addon, Keys.PrivateKey), info, Keys.PublicKey);
        // The Advanced license allows one profile by itself, plus the add-on's 2, which makes 3.
        Assert.Equal(3, new License(info).AllowedProfiles([verified]));

        var key = ProfileAddonKey.Issue(addon, Keys.PrivateKey);
        // The same add-on key fails differently for a Pro license and for a new Advanced license
        // whose Id it does not name.
        Assert.Equal(ErrorCode.AddonNeedsAdvanced, Code(() => ProfileAddonKey.Verify(key, Info(Edition.Pro), Keys.PublicKey)));
        Assert.Equal(ErrorCode.AddonOtherLicense, Code(() => ProfileAddonKey.Verify(key, Info(), Keys.PublicKey)));
        // An add-on granting zero profiles is signed without trouble, yet it is refused as
        // malformed.
        Assert.Equal(ErrorCode.AddonMalformed, Code(() => ProfileAddonKey.Verify(ProfileAddonKey.Issue(addon with { Profiles = 0 }, Keys.PrivateKey), info, Keys.PublicKey)));
    }
}
