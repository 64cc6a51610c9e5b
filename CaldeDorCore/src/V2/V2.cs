/*
 * Pairs a desktop with a device API, picks up its enrollment and obtains short-lived device
 * credentials, then keeps license envelopes and purchase intent on local disk. Every server call
 * in DesktopProvisioningClient is a two-step proof: it asks devices/challenges for a challenge
 * bound to a purpose, signs it with a fresh key, then posts that proof to the target route. One
 * semaphore serializes begin, complete and credential calls, which share the cached credential,
 * scope and pairing id fields. The pending store lets pairing survive a restart. FileLicenseStore
 * writes DPAPI-protected envelopes through a temp file and replace, and FileActivationIntentStore
 * keeps a timestamped marker that lapses after seven days.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace CaldeDor.Core.V2;

public interface IDeviceCredentialProvider
{
    string? DeviceId { get; }
    Task<string> GetEnrolledCredentialAsync(CancellationToken cancellation);
}

public interface IDesktopProvisioning
{
    Task<DesktopPairing> BeginAsync(CancellationToken cancellation);
    Task<bool> CompleteAsync(CancellationToken cancellation);
    Task<bool> ResumeAsync(CancellationToken cancellation);
}

public sealed class DesktopProvisioningClient : IDeviceCredentialProvider, IDesktopProvisioning
{
    public static readonly Uri ConnectPage = new("https://connect.example/connect");
    private readonly HttpClient http;
    private readonly IDeviceIdentity identity;
    private readonly Func<IDeviceProofKey> keyFactory;
    private readonly IProvisionedEnrollmentStore enrollmentStore;
    private readonly IPendingPairingStore pending;
    /// <summary>
    /// One-permit gate over every public operation that reads or writes the cached fields below;
    /// CompleteCoreAsync does not take it, so callers must already hold it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Cached credential, valid until _credentialExpires, which Accept sets 14 minutes after
    /// acceptance by the local clock.
    /// </summary>
    private string? _credential;
    /// <summary>
    /// Either "desktop" or "tombstone_only" once Accept has run, null after ResumeAsync resets it.
    /// </summary>
    private string? _scope;
    private string? _pairingId;
    private DateTimeOffset _credentialExpires;

    public DesktopProvisioningClient(HttpClient http, IDeviceIdentity identity, Func<IDeviceProofKey> keyFactory, IProvisionedEnrollmentStore enrollmentStore, IPendingPairingStore pending)
        => (this.http, this.identity, this.keyFactory, this.enrollmentStore, this.pending) = (http, identity, keyFactory, enrollmentStore, pending);

    /// <summary>
    /// Read from the verified stored enrollment on each access, so it is null until an enrollment
    /// has been stored and verified.
    /// </summary>
    public string? DeviceId => enrollmentStore.ReadVerifiedIdentity()?.DeviceId;

    public async Task<DesktopPairing> BeginAsync(CancellationToken cancellation)
    {
        await _operation.WaitAsync(cancellation);
        try
        {
            using var key = keyFactory();
            // The PAIR proof costs its own challenge round trip, so BeginAsync makes two POSTs.
            var body = await ProofAsync(key, "PAIR", null, cancellation);
            using var doc = await RequestAsync("device-pairings", body, cancellation);
            var r = doc.RootElement;
            StrictJson.Fields(r, "pairing_id", "pairing_secret", "username", "expires_at");
            var id = Uuid(r.GetProperty("pairing_id").GetString()); var secret = Secret(r.GetProperty("pairing_secret").GetString());
            // A username mismatch throws before the pairing id is written anywhere, leaving no
            // pending pairing behind.
            if (r.GetProperty("username").GetString() != identity.Username) throw new InvalidDataException("Pairing identity mismatch.");
            var expires = DateTimeOffset.Parse(r.GetProperty("expires_at").GetString()!, CultureInfo.InvariantCulture);
            // Kept both in memory and in the pending store so a later CompleteCoreAsync, even
            // after a restart, can find it.
            _pairingId = id; pending.Write(id);
            return new DesktopPairing(id, secret, identity.Username, expires);
        }
        finally { _operation.Release(); }
    }

    public async Task<bool> CompleteAsync(CancellationToken cancellation)
    {
        await _operation.WaitAsync(cancellation);
        try { return await CompleteCoreAsync(cancellation); }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Returns false when there is no pairing id or the server still reports PENDING, leaving the
    /// id in place for a retry; returns true once the enrollment is stored and a credential cached.
    /// The in-memory id takes precedence over the stored one.
    /// </summary>
    private async Task<bool> CompleteCoreAsync(CancellationToken cancellation)
    {
        var id = _pairingId ?? pending.Read();
        if (id is null) return false;
        using var key = keyFactory();
        var route = $"device-pairings/{Uuid(id)}/pickup";
        var body = await ProofAsync(key, "CONFIRM", id, cancellation);
        using var doc = await RequestAsync(route, body, cancellation);
        var r = doc.RootElement;
        if (r.GetProperty("status").GetString() == "PENDING") { StrictJson.Fields(r, "status"); return false; }
        StrictJson.Fields(r, "status", "device_id", "customer_id", "username", "enrollment", "credential");
        if (r.GetProperty("status").GetString() != "ENROLLED" || r.GetProperty("username").GetString() != identity.Username) throw new InvalidDataException("Invalid enrollment response.");
        // Last cancellation check before Accept writes the enrollment and changes state, so a
        // cancelled call stops before any local write.
        cancellation.ThrowIfCancellationRequested();
        Accept(r, true);
        // Clears the stored pairing only if it still holds this id, leaving any other stored id
        // untouched.
        if (pending.Read() == id) pending.Clear();
        _pairingId = null;
        return true;
    }

    public async Task<string> GetEnrolledCredentialAsync(CancellationToken cancellation)
    {
        await _operation.WaitAsync(cancellation);
        try
        {
            // Fast path with no network while the cached credential is unexpired.
            if (_credential is not null && DateTimeOffset.UtcNow < _credentialExpires) return _credential;
            // With no verified enrollment but a pending pairing, tries to finish pairing first. A
            // PAIRING_INVALID error discards the pairing; other errors propagate. If the pairing
            // is still PENDING, execution falls through to authenticate.
            if (enrollmentStore.ReadVerifiedIdentity() is null && pending.Read() is not null)
            {
                try
                {
                    await CompleteCoreAsync(cancellation);
                }
                catch (V2ApiException ex) when (ex.Code == "PAIRING_INVALID")
                {
                    pending.Clear();
                    _pairingId = null;
                }
            }
            // Checked again because a successful CompleteCoreAsync caches a credential through
            // Accept.
            if (_credential is not null && DateTimeOffset.UtcNow < _credentialExpires) return _credential;
            using var key = keyFactory();
            var body = await ProofAsync(key, "AUTH", null, cancellation);
            using var doc = await RequestAsync("devices/authenticate", body, cancellation);
            var r = doc.RootElement;
            // The enrollment field is optional here. Desktop scope requires it, and tombstone_only
            // may omit it.
            if (r.TryGetProperty("enrollment", out _)) StrictJson.Fields(r, "device_id", "credential", "scope", "enrollment");
            else StrictJson.Fields(r, "device_id", "credential", "scope");
            var scope = r.GetProperty("scope").GetString();
            if (scope != "desktop" && scope != "tombstone_only") throw new InvalidDataException("Invalid device scope.");
            if (scope == "desktop" && !r.TryGetProperty("enrollment", out _)) throw new InvalidDataException("Invalid device scope.");
            // Only desktop scope stores the enrollment. For tombstone_only, any enrollment sent is
            // ignored, and the already-stored verified identity must match device_id or Accept
            // throws.
            Accept(r, scope == "desktop");
            return _credential!;
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Drops the cached credential under the gate, then releases it before calling
    /// GetEnrolledCredentialAsync, which takes the same one-permit SemaphoreSlim; waiting while
    /// still holding it would never return.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken cancellation)
    {
        await _operation.WaitAsync(cancellation);
        try
        {
            _credential = null;
            _scope = null;
        }
        finally
        {
            _operation.Release();
        }

        try
        {
            await GetEnrolledCredentialAsync(cancellation);
            // True only when authentication produced desktop scope and a verified enrollment is
            // present; ENROLLMENT_REQUIRED yields false and other exceptions propagate.
            return _scope == "desktop" && enrollmentStore.ReadVerifiedIdentity() is not null;
        }
        catch (V2ApiException ex) when (ex.Code == "ENROLLMENT_REQUIRED")
        {
            return false;
        }
    }

    /// <summary>
    /// Validates the credential and device id formats. It optionally stores the enrollment after
    /// checking that its payload targets the same device, then requires the stored verified
    /// identity to match. Scope and credential change only after all checks pass.
    /// </summary>
    private void Accept(JsonElement r, bool saveEnrollment)
    {
        var credential = Secret(r.GetProperty("credential").GetString()); var device = Uuid(r.GetProperty("device_id").GetString());
        if (saveEnrollment)
        {
            var wrapped = r.GetProperty("enrollment");
            if (wrapped.GetProperty("payload").GetProperty("device_id").GetString() != device) throw new InvalidDataException("Enrollment target mismatch.");
            enrollmentStore.StoreAuthenticatedEnrollment(wrapped.GetRawText());
        }
        if (enrollmentStore.ReadVerifiedIdentity()?.DeviceId != device) throw new InvalidDataException("Device identity mismatch.");
        _scope = saveEnrollment ? "desktop" : "tombstone_only";
        _credential = credential; _credentialExpires = DateTimeOffset.UtcNow.AddMinutes(14);
    }

    /// <summary>
    /// Throws EnrollmentRequiredException when the identity is unavailable. The challenge request
    /// carries the fingerprint, public key, purpose and optional pairing id. The returned proof
    /// carries the challenge id and a signature over challenge id and nonce, but not the nonce
    /// itself.
    /// </summary>
    private async Task<object> ProofAsync(IDeviceProofKey key, string purpose, string? pairingId, CancellationToken cancellation)
    {
        if (!identity.IsAvailable) throw new EnrollmentRequiredException();
        var publicKey = Base64Url.Encode(key.ExportPublicKey());
        var body = new Dictionary<string, object?>
        {
            ["fingerprint_version"] = identity.FingerprintVersion,
            ["fingerprint_digest"] = identity.FingerprintDigest,
            ["device_public_key"] = publicKey,
            ["purpose"] = purpose
        };
        if (pairingId is not null) body["pairing_id"] = Uuid(pairingId);
        using var doc = await RequestAsync("devices/challenges", body, cancellation);
        var r = doc.RootElement;
        StrictJson.Fields(r, "challenge_id", "nonce", "expires_at");
        var challenge = Uuid(r.GetProperty("challenge_id").GetString()); var nonce = Secret(r.GetProperty("nonce").GetString());
        return new
        {
            fingerprint_version = identity.FingerprintVersion,
            fingerprint_digest = identity.FingerprintDigest,
            device_public_key = publicKey,
            challenge_id = challenge,
            signature = Base64Url.Encode(key.SignChallenge(challenge, nonce, identity))
        };
    }

    /// <summary>
    /// Exactly 43 base64url characters, which is 256 bits unpadded; \A and \z anchor the whole
    /// string, so a trailing newline is rejected.
    /// </summary>
    private static string Secret(string? value) => value is null || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z") ? throw new InvalidDataException("Invalid credential encoding.") : value;
    /// <summary>
    /// Accepts only the canonical lowercase hyphenated form. An uppercase id parses, but its "D"
    /// reformat is lowercase, so the comparison fails and it is rejected.
    /// </summary>
    private static string Uuid(string? value) => !Guid.TryParseExact(value, "D", out var id) || id.ToString("D") != value ? throw new InvalidDataException("Invalid identifier.") : value;
    private async Task<JsonDocument> RequestAsync(string route, object body, CancellationToken cancellation) => await RequestAsyncCore(http, route, body, cancellation);

    /// <summary>
    /// The caller owns and must dispose the returned document.
    /// </summary>
    private static async Task<JsonDocument> RequestAsyncCore(HttpClient client, string route, object body, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // A 15-second deadline linked to the caller's token covers sending and the whole body
        // read.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(DesktopV2Client.ApiBase, route));
        var json = JsonSerializer.Serialize(body); if (Encoding.UTF8.GetByteCount(json) > StrictJson.MaxBytes) throw new InvalidDataException("Request too large.");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the status and Content-Length be checked before any body bytes
        // are buffered.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // Any 3xx that reaches this point is an error rather than a response to parse.
        if ((int)response.StatusCode is >= 300 and < 400) throw new V2ApiException("REDIRECT_REJECTED", response.StatusCode);
        if (response.Content.Headers.ContentLength > StrictJson.MaxBytes) throw new InvalidDataException("Response too large.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream(); var buffer = new byte[4096]; int n;
        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0)
        {
            // A running cap per 4 KB chunk holds even when Content-Length is absent or
            // understated.
            if (bytes.Length + n > StrictJson.MaxBytes) throw new InvalidDataException("Response too large.");
            bytes.Write(buffer, 0, n);
        }
        // The throwing UTF-8 decoder rejects invalid byte sequences instead of substituting
        // characters.
        var doc = StrictJson.Parse(new UTF8Encoding(false, true).GetString(bytes.ToArray()));
        if (!response.IsSuccessStatusCode)
        {
            var code = doc.RootElement.GetProperty("error").GetProperty("code").GetString();
            doc.Dispose();
            // A server code is kept only at 1 to 128 characters, otherwise HTTP_ERROR; the
            // document is disposed first because it is not returned.
            throw new V2ApiException(code is { Length: > 0 and <= 128 } ? code : "HTTP_ERROR", response.StatusCode);
        }
        return doc;
    }
}

public enum StoreReadStatus
{
    Absent,
    Present,
    Corrupt
}

public sealed record StoreRead(StoreReadStatus Status, string? Envelope = null);

public interface ILicenseStore
{
    StoreRead ReadLicense(Product product);
    StoreRead ReadDecision(Product product);
    void WriteLicense(Product product, string envelope);
    void WriteDecision(Product product, string envelope);
    IDisposable AcquireWriteLock(Product product);
}

public sealed partial class FileLicenseStore : ILicenseStore
{
    private readonly string _root;

    /// <summary>
    /// Defaults to a folder under local application data, normalized to a full path.
    /// </summary>
    public FileLicenseStore(string? root = null)
        => _root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNENEX", "CaldeDor", "V2"));

    /// <summary>
    /// For example, a Sku of "abc" and kind "license" gives "abc.license.dat" under the root.
    /// </summary>
    private string PathFor(Product product, string kind) => Path.Combine(_root, product.Sku + "." + kind + ".dat");

    public StoreRead ReadLicense(Product product) => Read(PathFor(product, "license"));
    public StoreRead ReadDecision(Product product) => Read(PathFor(product, "decision"));
    public void WriteLicense(Product product, string envelope) => Write(PathFor(product, "license"), envelope);
    public void WriteDecision(Product product, string envelope) => Write(PathFor(product, "decision"), envelope);
    public IDisposable AcquireWriteLock(Product product)
    {
        Directory.CreateDirectory(_root);
        // FileShare.None makes this open exclusive, so a second open from any process fails with
        // IOException until the stream is disposed. The lock file itself is never deleted.
        return new FileStream(PathFor(product, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Parses the envelope first so malformed JSON never reaches disk. CurrentUser protection means
    /// only the same Windows user can unprotect the bytes.
    /// </summary>
    internal static void Write(string path, string envelope)
    {
        using var parsed = StrictJson.Parse(envelope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A GUID suffix gives each write its own temp file, and CreateNew fails rather than
        // overwrite one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(envelope), null, DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // WriteThrough and Flush(true) push the bytes to disk before the temp file
                // replaces the target.
                stream.Flush(true);
            }
            // Replace swaps an existing file in place, and Move covers the first write; the
            // finally block removes a temp file either step left behind.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

public sealed record PaidActivationTiming
{
    /// <summary>
    /// Default holds the values below; init setters let callers derive variants with a with
    /// expression.
    /// </summary>
    public static PaidActivationTiming Default { get; } = new();
    public TimeSpan FirstInterval { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan SteadyInterval { get; init; } = TimeSpan.FromSeconds(15);
    public int FirstIntervalChecks { get; init; } = 6;
    public TimeSpan Jitter { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan NetworkBackoffStart { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan NetworkBackoffMax { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan RateLimitDelay { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan AttemptDeadline { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StartupDeadline { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan MaxWait { get; init; } = TimeSpan.FromMinutes(30);
}

public interface IActivationIntentStore
{
    bool IsPending(Product product);
    void MarkPending(Product product);
    void Clear(Product product);
}

public sealed class MemoryActivationIntentStore : IActivationIntentStore
{
    private readonly HashSet<string> _pending = new();
    /// <summary>
    /// Locks on the set itself and keys by Sku; contents are lost when the process exits.
    /// </summary>
    public bool IsPending(Product product) { lock (_pending) return _pending.Contains(product.Sku); }
    public void MarkPending(Product product) { lock (_pending) _pending.Add(product.Sku); }
    public void Clear(Product product) { lock (_pending) _pending.Remove(product.Sku); }
}

public sealed class FileActivationIntentStore : IActivationIntentStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    private readonly string _root;
    private readonly Func<DateTimeOffset> _clock;

    public FileActivationIntentStore(string? root = null, Func<DateTimeOffset>? clock = null)
    {
        _root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNENEX", "CaldeDor", "V2"));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private string PathFor(Product product) => Path.Combine(_root, product.Sku + ".awaiting-purchase");

    /// <summary>
    /// Files over 64 bytes are rejected before reading. A timestamp counts only for an age in [0, 7
    /// days). For example, a marker 8 days old, or one dated in the future, is deleted and reported
    /// false. I/O or format errors return false without deleting.
    /// </summary>
    public bool IsPending(Product product)
    {
        try
        {
            var file = new FileInfo(PathFor(product));
            if (!file.Exists || file.Length > 64) return false;
            var when = DateTimeOffset.ParseExact(File.ReadAllText(file.FullName).Trim(), "O", CultureInfo.InvariantCulture);
            var age = _clock() - when;
            if (age >= TimeSpan.Zero && age < Lifetime) return true;
            Clear(product);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites any existing marker with the current time, restarting its lifetime; I/O failures
    /// are swallowed, so marking is best effort.
    /// </summary>
    public void MarkPending(Product product)
    {
        try
        {
            Directory.CreateDirectory(_root);
            var path = PathFor(product);
            var now = _clock();
            File.WriteAllText(path, now.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Clear(Product product)
    {
        // Deleting a missing file does not throw, and other I/O or access failures are swallowed.
        try { File.Delete(PathFor(product)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
