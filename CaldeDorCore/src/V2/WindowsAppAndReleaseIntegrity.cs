/*
 * Verifies signed JSON envelopes for paid licenses, device enrollments, license decisions and
 * trial starts, then checks that their claims match the local device, product or request. Each
 * public verifier first calls Verify, which checks the envelope shape, format, issue timestamp,
 * key id, P-256 key and the ECDSA signature over a type-specific domain prefix plus the canonical
 * payload, and returns a detached copy of the payload. Claims are then read through small helpers
 * that enforce string length, lowercase UUIDs and positive integer ranges. A license is only
 * accepted alongside an enrollment, and a decision is checked against the PaidLicense that
 * VerifyLicense returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaldeDor.Core.V2;

public sealed record TrialStartRequest(string DeviceId, string Sku, string ClientNonce, string ProcessSessionId);
public sealed record TrialStartResponse(string Grant, int Remaining, string ServerTime);

public interface ILicenseVerifier
{
    PaidLicense VerifyLicense(string envelope, IDeviceIdentity device, Product product, DeviceEnrollment? enrollment);
    DeviceEnrollment VerifyEnrollment(string envelope, IDeviceIdentity device, string deviceKeyDigest);
    LicenseDecision VerifyDecision(string envelope, PaidLicense license);
    void VerifyTrial(string envelope, TrialStartRequest request, Product product);
}

/// <summary>
/// publicKeys maps a "kid" claim to a PEM public key; payloads naming any other kid are rejected.
/// </summary>
public sealed class SignedArtifactVerifier(IReadOnlyDictionary<string, string> publicKeys)
    : ILicenseVerifier
{
    /// <summary>
    /// Each domain string is prepended to the signed bytes, so a signature made for one artifact
    /// kind does not verify as another.
    /// </summary>
    public const string LicenseDomain = "CaldeDor-License-V2\n";
    public const string TrialDomain = "CaldeDor-Trial-Start-V2\n";
    public const string DecisionDomain = "CaldeDor-License-Decision-V2\n";
    public const string EnrollmentDomain = "CaldeDor-Device-Enrollment-V2\n";

    private JsonElement Verify(string envelope, string domain, string format, params string[] claims)
    {
        using var document = StrictJson.Parse(envelope);
        var root = document.RootElement;
        StrictJson.Fields(root, "algorithm", "payload", "signature");
        if (Text(root,"algorithm") != "ES256-P1363") throw new InvalidDataException("Unknown signature algorithm.");
        var payload = root.GetProperty("payload");
        StrictJson.Fields(payload, claims.Concat(new[] { "format", "kid", "issued_at" }).ToArray());
        if (Text(payload,"format") != format) throw new InvalidDataException("Unknown artifact format.");
        Timestamp(Text(payload,"issued_at"));
        if (!publicKeys.TryGetValue(Text(payload,"kid"), out var pem)) throw new InvalidDataException("Unrecognized signing key.");
        // P1363 encoding for P-256 is r and s as two 32-byte values, so any other length is
        // rejected before the key is loaded.
        var sig = Base64Url.Decode(Text(root,"signature")); if (sig.Length != 64) throw new InvalidDataException("Signature must be P1363 P-256.");
        using var ec = CaldeDor.Core.Legacy.LegacyEcdsa.Create();
        CommercialReleasePolicy.PublicKeyFingerprint(pem); ec.ImportFromPem(pem);
        if (ec.KeySize != 256 || ec.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new InvalidDataException("Signing key must use P-256.");
        // The signer must produce exactly these bytes: the domain prefix followed by the canonical
        // payload serialization, encoded as UTF-8.
        var message = Encoding.UTF8.GetBytes(domain + CanonicalJson.Serialize(payload));
        if (!ec.VerifyData(message,sig,HashAlgorithmName.SHA256,CaldeDor.Core.Legacy.LegacySignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidDataException("Invalid artifact signature.");
        // Clone detaches the payload from the JsonDocument, which is disposed when this method
        // returns.
        return payload.Clone();
    }
    public PaidLicense VerifyLicense(string envelope, IDeviceIdentity device, Product product, DeviceEnrollment? enrollment)
    {
        var p = Verify(envelope, LicenseDomain, "CALDEDOR-LICENSE-V2", "license_id","customer_id","device_id","sku","grade","device_fingerprint_version","device_fingerprint_digest","expires_at","license_revision");
        // This runs after signature verification, so a badly signed license fails with
        // InvalidDataException before a missing enrollment is reported.
        if (enrollment is null) throw new EnrollmentRequiredException();
        // The license must name the enrolled device, match the current fingerprint on both license
        // and enrollment, match the product's grade and SKU, carry a 64-character uppercase hex
        // digest and have expires_at as JSON null.
        if (!device.IsAvailable || Id(p,"device_id") != enrollment.DeviceId || enrollment.FingerprintVersion != device.FingerprintVersion || enrollment.FingerprintDigest != device.FingerprintDigest || Number(p,"grade") != product.Grade || Text(p,"sku") != product.Sku || Number(p,"device_fingerprint_version") != device.FingerprintVersion || Text(p,"device_fingerprint_digest") != device.FingerprintDigest || !HexDigest(Text(p,"device_fingerprint_digest")) || p.GetProperty("expires_at").ValueKind != JsonValueKind.Null) throw new InvalidDataException("License binding or perpetual policy mismatch.");
        var revision = Positive(p,"license_revision");
        // SKU, grade and fingerprint are taken from product and device; the checks above guarantee
        // they equal the signed claims.
        return new PaidLicense(Id(p,"license_id"),Id(p,"customer_id"),Id(p,"device_id"),product.Sku,product.Grade,device.FingerprintVersion,device.FingerprintDigest,revision);
    }
    public DeviceEnrollment VerifyEnrollment(string envelope, IDeviceIdentity device, string deviceKeyDigest)
    {
        var p = Verify(envelope, EnrollmentDomain, "CALDEDOR-DEVICE-ENROLLMENT-V2", "device_id","device_fingerprint_version","device_fingerprint_digest","device_key_digest","profile_enrollment_id");
        // The caller's key digest must be 64 uppercase hex characters and equal the signed one;
        // the device_id claim is only required to be a lowercase UUID.
        if (!device.IsAvailable || Number(p,"device_fingerprint_version") != device.FingerprintVersion || Text(p,"device_fingerprint_digest") != device.FingerprintDigest || !HexDigest(deviceKeyDigest) || Text(p,"device_key_digest") != deviceKeyDigest) throw new InvalidDataException("Enrollment device/profile-key binding mismatch.");
        return new DeviceEnrollment(Id(p,"device_id"), device.FingerprintVersion, device.FingerprintDigest, deviceKeyDigest, Id(p,"profile_enrollment_id"));
    }

    public LicenseDecision VerifyDecision(string envelope, PaidLicense license)
    {
        var p = Verify(envelope, DecisionDomain, "CALDEDOR-LICENSE-DECISION-V2", "license_id","device_id","sku","device_fingerprint_version","device_fingerprint_digest","decision_version","status");
        if (Id(p,"license_id")!=license.LicenseId || Id(p,"device_id")!=license.DeviceId || Text(p,"sku")!=license.Sku || Number(p,"device_fingerprint_version")!=license.FingerprintVersion || Text(p,"device_fingerprint_digest")!=license.FingerprintDigest) throw new InvalidDataException("Decision target mismatch.");
        // Only these two statuses are accepted; the returned decision carries the status for the
        // caller to act on.
        var status=Text(p,"status"); if(status is not ("ACTIVE" or "REVOKED")) throw new InvalidDataException("Unknown decision status.");
        return new LicenseDecision(license.LicenseId,license.DeviceId,license.Sku,Positive(p,"decision_version"),status);
    }

    public void VerifyTrial(string envelope,TrialStartRequest request,Product product)
    {
        var p=Verify(envelope,TrialDomain,"CALDEDOR-TRIAL-START-V2","device_id","sku","grade","client_nonce","process_session_id");
        // Nothing is returned, so success means no exception was thrown; the client nonce must be
        // 64 uppercase hex characters matching the signed one.
        if (Id(p,"device_id")!=request.DeviceId || Text(p,"sku")!=product.Sku || request.Sku!=product.Sku || Number(p,"grade")!=product.Grade || !HexDigest(request.ClientNonce) || Text(p,"client_nonce")!=request.ClientNonce || Text(p,"process_session_id")!=request.ProcessSessionId) throw new InvalidDataException("Trial binding mismatch.");
        // The session id must be a hyphenated GUID but, unlike Id, may be uppercase.
        if(!Guid.TryParseExact(request.ProcessSessionId,"D",out _)) throw new InvalidDataException("Invalid process ID.");
    }

    public static bool HexDigest(string value) => System.Text.RegularExpressions.Regex.IsMatch(value,"\\A[A-F0-9]{64}\\z",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// GetString returns null for a JSON null, which then fails the 1 to 1024 character check; a
    /// non-string value makes GetString throw instead.
    /// </summary>
    private static string Text(JsonElement p,string name){var e=p.GetProperty(name);var s=e.GetString(); if(s==null||s.Length is <1 or >1024) throw new InvalidDataException("Invalid claim."); return s;}
    private static long Number(JsonElement p,string name)=>p.GetProperty(name).GetInt64();
    /// <summary>
    /// Accepts 1 through 9007199254740991 inclusive; this also bounds decision_version, despite the
    /// message.
    /// </summary>
    private static long Positive(JsonElement p,string name){var n=Number(p,name); if(n is < 1 or > 9007199254740991) throw new InvalidDataException("Invalid revision."); return n;}
    /// <summary>
    /// A hyphenated GUID in lowercase passes; the same value in uppercase, in braces or without
    /// hyphens is rejected.
    /// </summary>
    private static string Id(JsonElement p,string name){var v=Text(p,name); if(!Guid.TryParseExact(v,"D",out _)||v!=v.ToLowerInvariant()) throw new InvalidDataException("Expected lowercase UUID."); return v;}
    /// <summary>
    /// The pattern fixes the layout and a literal Z with an optional 1 to 7 fractional digits;
    /// TryParse then rejects values the pattern allows but the calendar does not, such as month 13
    /// or hour 25.
    /// </summary>
    public static void Timestamp(string value){if(!System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?Z\z")||!DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)) throw new InvalidDataException("Expected UTC RFC3339 timestamp.");}
}
