/*
 * Test doubles shared by the suites: an HttpMessageHandler that answers by route and records every
 * request, a fixed fingerprint source, in-memory licence, enrollment and pairing stores, and a
 * fixed credential. World joins them with a signing key made at run time and signs enrollments,
 * licences and decisions in the envelope form the verifier reads.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaldeDor.Core.Legacy;
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

/// <summary>Answers the clients' HTTP calls in-process, by route under ApiBase; an unknown route is unreachable.</summary>
sealed class Server : HttpMessageHandler
{
    /// <summary>
    /// Keyed by the path after ApiBase; each handler gets the parsed request body, or null when the
    /// request had none.
    /// </summary>
    public readonly Dictionary<string, Func<JsonObject?, HttpResponseMessage>> Routes = new();
    /// <summary>
    /// Each request as its route, JSON body and Authorization parameter, in send order.
    /// </summary>
    public readonly List<(string Route, JsonObject? Body, string? Credential)> Sent = new();
    public void On(string route, int status, string body) => Routes[route] = _ => Reply(status, body);
    public static HttpResponseMessage Reply(int status, string body) => new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    public static string Error(string code) => $"{{\"error\":{{\"code\":\"{code}\"}}}}";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // The route is the absolute URI with the ApiBase prefix cut off, e.g. ApiBase plus
        // "desktop/entitlements" gives "desktop/entitlements".
        var route = request.RequestUri!.AbsoluteUri.Substring(DesktopV2Client.ApiBase.AbsoluteUri.Length);
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellation))!.AsObject();
        // The request is recorded before the lookup, so calls to unknown routes appear in Sent
        // too.
        Sent.Add((route, body, request.Headers.Authorization?.Parameter));
        // A missing route throws HttpRequestException, which the clients meet as a network
        // failure.
        return Routes.TryGetValue(route, out var answer) ? answer(body) : throw new HttpRequestException("Unreachable.");
    }
}

sealed class Signals(Dictionary<string, IEnumerable<string>> signals, string? fallback = null) : IDeviceFingerprintProvider
{
    public IReadOnlyDictionary<string, IEnumerable<string>> ReadSignals() => signals;
    public string? ReadMachineFallback() => fallback;
}

sealed class MemoryLicenseStore : ILicenseStore
{
    public readonly Dictionary<string, string> Files = new();
    /// <summary>
    /// Both kinds share Files, named by the SKU plus ".license" or ".decision", so a test can seed
    /// or inspect either.
    /// </summary>
    StoreRead Read(string name) => Files.TryGetValue(name, out var envelope) ? new StoreRead(StoreReadStatus.Present, envelope) : new StoreRead(StoreReadStatus.Absent);
    public StoreRead ReadLicense(Product product) => Read(product.Sku + ".license");
    public StoreRead ReadDecision(Product product) => Read(product.Sku + ".decision");
    public void WriteLicense(Product product, string envelope) => Files[product.Sku + ".license"] = envelope;
    public void WriteDecision(Product product, string envelope) => Files[product.Sku + ".decision"] = envelope;
    /// <summary>
    /// The returned stream serves only as a disposable lock.
    /// </summary>
    public IDisposable AcquireWriteLock(Product product) => new MemoryStream();
}

sealed class MemoryEnrollmentStore : IDeviceEnrollmentStore
{
    public string? Envelope;
    public StoreRead Read() => Envelope is null ? new StoreRead(StoreReadStatus.Absent) : new StoreRead(StoreReadStatus.Present, Envelope);
    public void Write(string signedEnvelope) => Envelope = signedEnvelope;
    public IDisposable AcquireWriteLock() => new MemoryStream();
}

sealed class MemoryPairingStore : IPendingPairingStore
{
    public string? Id;
    public string? Read() => Id;
    public void Write(string id) => Id = id;
    public void Clear() => Id = null;
}

sealed class FixedCredential(string? deviceId) : IDeviceCredentialProvider
{
    public string? DeviceId => deviceId;
    public Task<string> GetEnrolledCredentialAsync(CancellationToken cancellation) => Task.FromResult("device-credential");
}

/// <summary>
/// One device, its signing root (a P-256 key made at run time, never stored), an in-process server
/// and in-memory stores, joined as the App joins the real classes.
/// </summary>
sealed class World
{
    public const string DeviceId = "0f8e2a4c-1b3d-4e5f-8a9b-0c1d2e3f4a5b";
    public const string LicenseId = "7d3c2b1a-0e9f-4a8b-9c7d-6e5f4a3b2c1d";
    /// <summary>
    /// The P-256 signing root; its public key is the only one the verifier is given.
    /// </summary>
    public readonly ECDsa Root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly DeviceIdentityV2 Device = new(new Signals(new() { ["uuid"] = ["4C4C4544-0042-3510-8050-B4C04F4E4D32"], ["cpu"] = ["BFEBFBFF000906EA"] }));
    /// <summary>
    /// Random bytes used as the device's public key; their SHA-256 hex is KeyDigest, which every
    /// enrollment embeds.
    /// </summary>
    public readonly byte[] DeviceKey = RandomNumberGenerator.GetBytes(91);
    public readonly Server Server = new();
    public readonly MemoryLicenseStore Store = new();
    public readonly MemoryEnrollmentStore Enrollments = new();
    public readonly SignedArtifactVerifier Verifier;
    public readonly VerifiedLocalDeviceEnrollmentProvider EnrollmentProvider;
    /// <summary>
    /// Grade 3, so the SKU is CALDEDOR-G3, as the trial routes in the tests expect.
    /// </summary>
    public Product Product = new(3);

    public World(bool enrolled = true)
    {
        // The verifier holds one root under kid root-1, the kid that Sign stamps into every
        // payload.
        Verifier = new SignedArtifactVerifier(new Dictionary<string, string> { ["root-1"] = Root.ExportSubjectPublicKeyInfoPem() });
        // The provider reads Enrollments and checks them with Verifier against Device and the key
        // callback returning DeviceKey.
        EnrollmentProvider = new VerifiedLocalDeviceEnrollmentProvider(Enrollments, Verifier, Device, () => DeviceKey);
        // Without this call the enrollment store stays empty, as the pairing and
        // enrollment-required tests need.
        if (enrolled) Enrollments.Envelope = Enrollment();
    }

    /// <summary>
    /// By default the client presents a FixedCredential for World.DeviceId.
    /// </summary>
    public DesktopV2Client Client(IDeviceCredentialProvider? credentials = null) => new(new HttpClient(Server), credentials ?? new FixedCredential(DeviceId));
    public DesktopAccessController Controller(IDeviceCredentialProvider? credentials = null, IDesktopProvisioning? provisioning = null)
        => new(Device, Product, Verifier, Store, Client(credentials), EnrollmentProvider, provisioning);

    /// <summary>
    /// Signs the claims as the vendor would; edit changes the payload before it is signed.
    /// </summary>
    public string Sign(string domain, string format, object claims, Action<JsonObject>? edit = null)
    {
        // The claims become a JSON object, and then format, kid and issued_at are set; edit runs
        // after them, so it can override any of these.
        var payload = JsonSerializer.SerializeToNode(claims)!.AsObject();
        payload["format"] = format; payload["kid"] = "root-1"; payload["issued_at"] = "2026-01-01T00:00:00Z";
        edit?.Invoke(payload);
        using var document = JsonDocument.Parse(payload.ToJsonString());
        // The signed bytes are the UTF-8 of the domain string followed by the canonical payload;
        // P1363 gives the fixed-length r||s signature form.
        var signature = Root.SignData(Encoding.UTF8.GetBytes(domain + CanonicalJson.Serialize(document.RootElement)), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The envelope names the algorithm and carries the payload as JSON and the signature as
        // Base64Url.
        return new JsonObject { ["algorithm"] = "ES256-P1363", ["payload"] = payload, ["signature"] = Base64Url.Encode(signature) }.ToJsonString();
    }

    public string KeyDigest => LegacyConvert.ToHexString(SHA256.HashData(DeviceKey));

    /// <summary>
    /// deviceId lets a test issue a validly signed enrollment for a different device.
    /// </summary>
    public string Enrollment(string deviceId = DeviceId, Action<JsonObject>? edit = null) => Sign(SignedArtifactVerifier.EnrollmentDomain, "CALDEDOR-DEVICE-ENROLLMENT-V2", new
    {
        device_id = deviceId, device_fingerprint_version = 2, device_fingerprint_digest = Device.FingerprintDigest,
        device_key_digest = KeyDigest, profile_enrollment_id = "5a4b3c2d-1e0f-4a9b-8c7d-6e5f4a3b2c1d"
    }, edit);

    /// <summary>
    /// The licence claims are bound to World's device, product and fingerprint, with expires_at
    /// null and revision 1; edit alters them before signing.
    /// </summary>
    public string License(Action<JsonObject>? edit = null) => Sign(SignedArtifactVerifier.LicenseDomain, "CALDEDOR-LICENSE-V2", new
    {
        license_id = LicenseId, customer_id = "9e8d7c6b-5a4f-4e3d-8c2b-1a0f9e8d7c6b", device_id = DeviceId, sku = Product.Sku, grade = Product.Grade,
        device_fingerprint_version = 2, device_fingerprint_digest = Device.FingerprintDigest, expires_at = (string?)null, license_revision = 1
    }, edit);

    /// <summary>
    /// domain lets a test sign a decision under a domain other than DecisionDomain.
    /// </summary>
    public string Decision(string status, int version, string domain = SignedArtifactVerifier.DecisionDomain) => Sign(domain, "CALDEDOR-LICENSE-DECISION-V2", new
    {
        license_id = LicenseId, device_id = DeviceId, sku = Product.Sku, device_fingerprint_version = 2,
        device_fingerprint_digest = Device.FingerprintDigest, decision_version = version, status
    });

    public PaidLicense VerifiedLicense() => Verifier.VerifyLicense(License(), Device, Product, EnrollmentProvider.ReadVerifiedIdentity());

    public static string Broken(string envelope)
    {
        var node = JsonNode.Parse(envelope)!.AsObject();
        var signature = Base64Url.Decode(node["signature"]!.GetValue<string>());
        // Flipping the low bit of byte 10 keeps the signature's length and the payload unchanged,
        // so only the signature check fails.
        signature[10] ^= 1;
        node["signature"] = Base64Url.Encode(signature);
        return node.ToJsonString();
    }
}
