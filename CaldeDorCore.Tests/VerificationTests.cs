/*
 * Checks three verification paths: the commercial release gate, the SignedArtifactVerifier rules
 * (whose exception messages name the broken rule), and legacy TrialGrant signatures. Each test
 * starts from a passing case and changes one input at a time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class VerificationTests
{
    /// <summary>
    /// Reads files copied under Release in the test output, so the shipped roots, approvals and
    /// activation config are tested exactly as built.
    /// </summary>
    static string Shipped(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Release", name));

    [Fact]
    public void The_release_gate_passes_only_reviewed_production_roots_and_config()
    {
        var world = new World();
        var pem = world.Root.ExportSubjectPublicKeyInfoPem();
        var activation = Shipped("activation-config.json");
        string Roots(string kid, string key) => new JsonObject { [kid] = key }.ToJsonString();
        // The approval maps each kid to the key's fingerprint rather than to the PEM itself.
        string Approved(string kid, string key) => new JsonObject { ["format"] = "CALDEDOR-APPROVED-RELEASE-ROOTS-V2", ["keys"] = new JsonObject { [kid] = CommercialReleasePolicy.PublicKeyFingerprint(key) } }.ToJsonString();
        string Refusal(string roots, string approved, string config) => Assert.Throws<InvalidDataException>(() => CommercialReleasePolicy.EnsureCommercialRelease(roots, approved, config)).Message;

        // This is the baseline that passes: the same kid and key in both roots and approvals, with
        // the shipped activation config.
        CommercialReleasePolicy.EnsureCommercialRelease(Roots("release-2026", pem), Approved("release-2026", pem), activation);

        var other = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfoPem();
        // The shipped roots and approvals files are themselves refused as they stand.
        Assert.Equal("V2_ROOTS_EMPTY", Refusal(Shipped("release-roots.json"), Shipped("approved-release-roots.json"), activation));
        Assert.Equal("V2_TEST_ROOT_FORBIDDEN", Refusal(Roots("demo-2026", pem), Approved("demo-2026", pem), activation));
        // The kid is approved, but its fingerprint belongs to a different key.
        Assert.Equal("V2_ROOT_NOT_REVIEWED", Refusal(Roots("release-2026", pem), Approved("release-2026", other), activation));
        Assert.Equal("V2_ACTIVATION_CONFIG_INVALID", Refusal(Roots("release-2026", pem), Approved("release-2026", pem), activation.Replace("licensing.example", "licensing.example.net")));
        // Two PEM blocks under one kid are refused even though the first block matches.
        Assert.Equal("V2_SINGLE_PUBLIC_KEY_REQUIRED", Refusal(Roots("release-2026", pem + "\n" + other), Approved("release-2026", pem), activation));
    }

    [Fact]
    public void Signed_artifacts_are_refused_unless_every_rule_holds()
    {
        var world = new World();
        var license = world.VerifiedLicense();
        var enrollment = world.EnrollmentProvider.ReadVerifiedIdentity();
        void Refused(string reason, Action verify) => Assert.Equal(reason, Assert.Throws<InvalidDataException>(verify).Message);

        Assert.Equal("ACTIVE", world.Verifier.VerifyDecision(world.Decision("ACTIVE", 1), license).Status);
        // A decision signed under the license domain fails the signature check, so a signature
        // from one artifact type is not accepted for another.
        Refused("Invalid artifact signature.", () => world.Verifier.VerifyDecision(world.Decision("ACTIVE", 1, SignedArtifactVerifier.LicenseDomain), license));
        Refused("Unexpected or missing fields.", () => world.Verifier.VerifyLicense(world.License(p => p["note"] = "extra"), world.Device, world.Product, enrollment));
        Refused("Unrecognized signing key.", () => world.Verifier.VerifyLicense(world.License(p => p["kid"] = "root-2"), world.Device, world.Product, enrollment));
        Refused("Expected lowercase UUID.", () => world.Verifier.VerifyLicense(world.License(p => p["license_id"] = World.LicenseId.ToUpperInvariant()), world.Device, world.Product, enrollment));
        // The +00:00 offset is refused even though it denotes UTC.
        Refused("Expected UTC RFC3339 timestamp.", () => world.Verifier.VerifyLicense(world.License(p => p["issued_at"] = "2026-01-01T00:00:00+00:00"), world.Device, world.Product, enrollment));
        var lowercase = world.KeyDigest.ToLowerInvariant();
        // Here the enrollment digest and the expected digest are both lowercased and agree with
        // each other, yet the binding check still refuses them.
        Refused("Enrollment device/profile-key binding mismatch.", () => world.Verifier.VerifyEnrollment(world.Enrollment(edit: p => p["device_key_digest"] = lowercase), world.Device, lowercase));
    }

    [Fact]
    public void A_legacy_trial_grant_verifies_only_as_signed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        // The signature is in P1363 fixed-field form, which is 64 bytes for P-256.
        string Signature(string data) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var grant = new TrialGrant("HWID-1", "nonce-1", 1, Signature("CaldeDor-Trial-v1|HWID-1|nonce-1|1"));

        Assert.True(grant.Verify(pem, "HWID-1", "nonce-1"));
        Assert.False(grant.Verify(pem, "HWID-1", "nonce-2"));
        // Even when the same key re-signs the grant for Remaining 2, Verify returns false.
        Assert.False((grant with { Remaining = 2, Signature = Signature("CaldeDor-Trial-v1|HWID-1|nonce-1|2") }).Verify(pem, "HWID-1", "nonce-1"));
        // Sixty-three zero bytes is one short of the fixed length, and Verify returns false rather
        // than throwing.
        Assert.False((grant with { Signature = Convert.ToBase64String(new byte[63]) }).Verify(pem, "HWID-1", "nonce-1"));
    }
}
