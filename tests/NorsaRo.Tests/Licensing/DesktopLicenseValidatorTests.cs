/*
 * Exercises the validator that turns a signed licence text into a verdict and a CanRun flag. Each
 * test makes a fresh P-256 key pair and signs a payload with DesktopLicenseValidator.Sign. It then
 * validates the text against a Base64 public key and a fixed build instant. The cases cover blank
 * and malformed text, a signature from another key or over an edited payload, an empty public key,
 * a major version mismatch, and an update entitlement that ends before the build.
 */
using System.Security.Cryptography;
using NorsaRo.Licensing;

namespace NorsaRo.Tests.Licensing;

public class DesktopLicenseValidatorTests
{
    /// <summary>
    /// Every payload date is offset from this one instant, and the validator is built with it too,
    /// so the results never depend on today's clock.
    /// </summary>
    private static readonly DateTime Build = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    private static (ECDsa key, string publicKey) NewKeyPair()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The public half is exported as SubjectPublicKeyInfo and Base64-encoded, the form the
        // validator constructor takes here. The ECDsa object keeps the private key for signing.
        return (key, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// By default the licence was bought a month before the build, covers updates for a year after
    /// it, and has major 1. Callers override only major or the end of updates.
    /// </summary>
    private static DesktopLicensePayload Payload(int major = 1, DateTime? updatesUntil = null) => new()
    {
        Key = "K-1", Owner = "owner@example.com", PurchaseDate = Build.AddMonths(-1),
        UpdatesUntil = updatesUntil ?? Build.AddYears(1), Major = major,
    };

    [Fact]
    public void Validate_SignedLicense_IsOk()
    {
        var (key, pub) = NewKeyPair();
        var status = new DesktopLicenseValidator(pub, Build).Validate(DesktopLicenseValidator.Sign(Payload(), key));
        Assert.Equal(LicenseVerdict.Ok, status.Verdict);
        Assert.True(status.CanRun);
        Assert.Equal("K-1", status.License!.Key);
    }

    /// <summary>
    /// Blank or whitespace-only text counts as Missing. A wrong prefix, too few dot-separated
    /// parts, or a payload part that cannot be decoded counts as Malformed.
    /// </summary>
    [Theory]
    [InlineData("", LicenseVerdict.Missing)]
    [InlineData("   ", LicenseVerdict.Missing)]
    [InlineData("MG2.abc.def", LicenseVerdict.Malformed)]
    [InlineData("MG1.abc", LicenseVerdict.Malformed)]
    [InlineData("MG1.!!!.def", LicenseVerdict.Malformed)]
    public void Validate_MissingOrMalformedText_Blocks(string text, LicenseVerdict expected)
    {
        // None of these texts gets as far as a signature, so the private half is discarded.
        var (_, pub) = NewKeyPair();
        var status = new DesktopLicenseValidator(pub, Build).Validate(text);
        Assert.Equal(expected, status.Verdict);
        Assert.False(status.CanRun);
    }

    [Fact]
    public void Validate_SignatureFromAnotherKeyOrEditedPayload_IsBadSignature()
    {
        var (key, pub) = NewKeyPair();
        var (otherKey, _) = NewKeyPair();
        var validator = new DesktopLicenseValidator(pub, Build);

        // The payload is genuine, but it was signed by an unrelated key.
        Assert.Equal(LicenseVerdict.BadSignature, validator.Validate(DesktopLicenseValidator.Sign(Payload(), otherKey)).Verdict);

        // Same signature, payload of another licence (more devices): the canonical form no longer matches.
        var signed = DesktopLicenseValidator.Sign(Payload(), key).Split('.');
        var forged = DesktopLicenseValidator.Sign(new DesktopLicensePayload
        {
            Key = "K-1", Owner = "owner@example.com", PurchaseDate = Build.AddMonths(-1),
            UpdatesUntil = Build.AddYears(1), MaxDevices = 99,
        }, otherKey).Split('.');
        // The prefix and signature of the genuine licence are spliced around the forged payload
        // part. Only the middle part of the forgery is used, so the key that signed it plays no
        // role.
        Assert.Equal(LicenseVerdict.BadSignature, validator.Validate($"{signed[0]}.{forged[1]}.{signed[2]}").Verdict);

        // A build without a public key never accepts a licence.
        Assert.Equal(LicenseVerdict.BadSignature,
            new DesktopLicenseValidator("", Build).Validate(DesktopLicenseValidator.Sign(Payload(), key)).Verdict);
    }

    [Fact]
    public void Validate_LicenseOfAnotherMajor_IsWrongMajor()
    {
        var (key, pub) = NewKeyPair();
        // The validator is built for major 2, while the payload declares major 1.
        var status = new DesktopLicenseValidator(pub, Build, major: 2).Validate(DesktopLicenseValidator.Sign(Payload(major: 1), key));
        Assert.Equal(LicenseVerdict.WrongMajor, status.Verdict);
        Assert.False(status.CanRun);
    }

    [Fact]
    public void Validate_BuildAfterUpdatesUntil_IsBuildNewerThanEntitlement()
    {
        var (key, pub) = NewKeyPair();
        var validator = new DesktopLicenseValidator(pub, Build);
        // UpdatesUntil one day before the build means this build came out after the updates ran
        // out.
        Assert.Equal(LicenseVerdict.BuildNewerThanEntitlement,
            validator.Validate(DesktopLicenseValidator.Sign(Payload(updatesUntil: Build.AddDays(-1)), key)).Verdict);
        // The same day still counts as covered.
        Assert.Equal(LicenseVerdict.Ok,
            validator.Validate(DesktopLicenseValidator.Sign(Payload(updatesUntil: Build.AddHours(5)), key)).Verdict);
    }
}
