/*
 * A client for the v2 licensing API that covers entitlements, trials, license pickup and sync, and
 * activation-code redemption. Every network call goes through RequestAsync. It fetches the
 * enrolled bearer credential, applies one deadline to the whole exchange, caps request and
 * response sizes, rejects redirects, parses the body as strict JSON, and turns error bodies into
 * exceptions. The public methods then check the shape and ranges of what comes back. The two
 * device-registration members make no request and always throw EnrollmentRequiredException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeDor.Core.V2;

public sealed record DesktopEntitlement(string Sku, string State);

public sealed record DeviceChallenge(string ChallengeId, string Nonce, string ExpiresAt);

public sealed record DeviceRegistrationRequest(int FingerprintVersion, string FingerprintDigest, string DevicePublicKey, string ChallengeId, string ChallengeSignature);

/// <summary>
/// The JSON names map the snake_case wire fields. Enrollment is kept as an unparsed JsonElement.
/// </summary>
public sealed record RegisteredDevice([property: System.Text.Json.Serialization.JsonPropertyName("device_id")] string DeviceId, [property: System.Text.Json.Serialization.JsonPropertyName("username")] string Username, [property: System.Text.Json.Serialization.JsonPropertyName("enrollment")] JsonElement Enrollment);

public interface ITrialStartClient
{
    Task<TrialStartResponse> StartTrialAsync(TrialStartRequest request, CancellationToken cancellation);
}

public interface ILicenseSyncService
{
    Task<string> SynchronizeAsync(PaidLicense license, CancellationToken cancellation);
}

public interface IActivationCodeClient
{
    Task<string> RedeemAsync(ActivationCodeRequest request, CancellationToken cancellation);
}

public interface IDeviceRegistrationClient
{
    Task<DeviceChallenge> ChallengeAsync(IDeviceIdentity device, string publicKey, CancellationToken cancellation);
    Task<RegisteredDevice> RegisterAsync(DeviceRegistrationRequest request, CancellationToken cancellation);
}

public interface IDesktopV2Client : ITrialStartClient, ILicenseSyncService, IActivationCodeClient
{
    string? DeviceId { get; }
    Task<IReadOnlyList<DesktopEntitlement>> GetEntitlementsAsync(CancellationToken cancellation);
    Task<int> GetTrialStatusAsync(Product product, CancellationToken cancellation);
    Task<string> PickupAsync(Product product, CancellationToken cancellation);
}

public sealed class DesktopV2Client : IDesktopV2Client, ITrialStartClient, ILicenseSyncService, IActivationCodeClient, IDeviceRegistrationClient
{
    /// <summary>
    /// The trailing slash matters because new Uri(ApiBase, route) resolves relative routes under
    /// /api/v2/. Without it, the "v2" segment would be replaced by the route's first segment.
    /// </summary>
    public static readonly Uri ApiBase = new("https://licensing.example/api/v2/");
    public const bool LocalAcceptance = false;
    private readonly HttpClient _http;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly TimeSpan _timeout;
    public string DeviceId => _credentials.DeviceId;

    public DesktopV2Client(HttpClient http, IDeviceCredentialProvider credentials, TimeSpan? timeout = null)
    {
        _http = http;
        _credentials = credentials;
        // The timeout defaults to 15 seconds and covers the whole call, including the credential
        // lookup and the body read, not just the send.
        _timeout = timeout ?? TimeSpan.FromSeconds(15);
    }

    private async Task<string> RequestAsync(HttpMethod method, string route, object? body, CancellationToken cancellation)
    {
        // The linked source stops the call when either the caller cancels or the deadline passes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(_timeout);
        var credential = await _credentials.GetEnrolledCredentialAsync(deadline.Token);
        // A blank credential, or one longer than 4096 characters, fails before any request is
        // built.
        if (string.IsNullOrWhiteSpace(credential)
            || credential.Length > 4096)
        {
            throw new EnrollmentRequiredException();
        }
        using var request = new HttpRequestMessage(method, new Uri(ApiBase, route));
        request.Headers.Authorization = new("Bearer", credential);
        request.Headers.Accept.Add(new("application/json"));
        // This header is sent only on the entitlements route.
        if (route == "desktop/entitlements")
        {
            request.Headers.Add("X-CaldeDor-Product-Catalog", "standalone-v1");
        }
        if (body != null)
        {
            var json = JsonSerializer.Serialize(body);
            // The limit is checked against the UTF-8 byte count, not the character count, so
            // non-ASCII text uses up more of the budget.
            if (Encoding.UTF8.GetByteCount(json) > StrictJson.MaxBytes)
            {
                throw new InvalidDataException("Request too large.");
            }
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        // ResponseHeadersRead returns once headers arrive, so the body can be streamed and capped
        // below instead of buffered whole.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        var status = (int)response.StatusCode;
        // Any 3xx status that reaches this point is an error with no retry delay, whatever its
        // body.
        if (status is >= 300 and < 400)
        {
            throw new V2ApiException("REDIRECT_REJECTED", response.StatusCode, null);
        }
        // A declared length over the cap is rejected before reading. A missing length passes here
        // and is limited by the loop.
        if (response.Content.Headers.ContentLength is > StrictJson.MaxBytes)
        {
            throw new InvalidDataException("Response too large.");
        }
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0)
        {
            // The check runs before each write, so the buffer never goes past MaxBytes. If 4096
            // bytes are already held and MaxBytes is 8000, a further 4096-byte read throws.
            if (bytes.Length + n > StrictJson.MaxBytes)
            {
                throw new InvalidDataException("Response too large.");
            }
            bytes.Write(buffer, 0, n);
        }
        // throwOnInvalidBytes is true, so malformed UTF-8 raises an exception instead of being
        // silently replaced.
        var raw = new UTF8Encoding(false, true).GetString(bytes.ToArray());
        // Error responses are parsed too. A non-2xx body that is not strict JSON with error.code
        // throws from parsing or GetProperty instead of the mapping below.
        using var document = StrictJson.Parse(raw);
        if (!response.IsSuccessStatusCode)
        {
            var error = document.RootElement.GetProperty("error");
            var code = error.GetProperty("code").GetString();
            // Only the pairing of TRIAL_EXHAUSTED with 403 becomes TrialExhaustedException. The
            // same code with another status falls through to V2ApiException.
            if (code == "TRIAL_EXHAUSTED" && response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new TrialExhaustedException();
            }
            // A null or empty code, or one over 128 characters, is reported as HTTP_ERROR.
            var safeCode = code is { Length: > 0 and <= 128 } ? code : "HTTP_ERROR";
            throw new V2ApiException(safeCode, response.StatusCode, RetryAfter(response));
        }
        // Callers get the raw text and parse it again, because this document is disposed on
        // return.
        return raw;
    }
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        // A relative Retry-After is used directly. An absolute date is converted to time from now.
        var delay = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } date ? (TimeSpan?)(date - DateTimeOffset.UtcNow) : null);
        // The delay is clamped to between 1 and 900 seconds. For example, a date 30 minutes ahead
        // gives 1800, which becomes 900, and a past date goes negative, which becomes 1. With no
        // header the result is null.
        return delay is { } value ? TimeSpan.FromSeconds(Math.Min(900, Math.Max(1, value.TotalSeconds))) : null;
    }
    public async Task<IReadOnlyList<DesktopEntitlement>> GetEntitlementsAsync(CancellationToken cancellation)
    {
        using var document = StrictJson.Parse(await RequestAsync(HttpMethod.Get, "desktop/entitlements", null, cancellation));
        // The root must be an array of at most 64 items.
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() > 64)
        {
            throw new InvalidDataException("Invalid entitlement list.");
        }
        var result = new List<DesktopEntitlement>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            StrictJson.Fields(item, "sku", "state");
            var sku = item.GetProperty("sku").GetString();
            var state = item.GetProperty("state").GetString();
            // One bad item rejects the whole list, so a partial result is never returned.
            if (!Product.IsValidSku(sku) || state is not ("ACTIVE" or "REVOKED" or "RESET"))
            {
                throw new InvalidDataException("Invalid entitlement.");
            }
            result.Add(new DesktopEntitlement(sku!, state!));
        }
        return result;
    }
    public async Task<int> GetTrialStatusAsync(Product product, CancellationToken cancellation)
    {
        using var document = StrictJson.Parse(await RequestAsync(HttpMethod.Get, $"desktop/trials/{product.Sku}/status", null, cancellation));
        var value = document.RootElement.GetProperty("remaining").GetInt32();
        // Any count outside 0 to 2 is treated as a protocol error.
        if (value is < 0 or > 2)
        {
            throw new InvalidDataException("Invalid trial count.");
        }
        return value;
    }
    public async Task<TrialStartResponse> StartTrialAsync(TrialStartRequest request, CancellationToken cancellation)
    {
        // The SKU is checked before the request because it is placed straight into the route path.
        if (!Product.IsValidSku(request.Sku))
        {
            throw new InvalidDataException("Unknown product.");
        }
        var body = new { device_id = request.DeviceId, client_nonce = request.ClientNonce, process_session_id = request.ProcessSessionId };
        using var document = StrictJson.Parse(await RequestAsync(HttpMethod.Post, $"desktop/trials/{request.Sku}/start", body, cancellation));
        var root = document.RootElement;
        // The grant is passed on as raw JSON text rather than parsed here.
        return new TrialStartResponse(root.GetProperty("grant").GetRawText(), root.GetProperty("remaining").GetInt32(), root.GetProperty("server_time").GetString());
    }
    public Task<string> PickupAsync(Product product, CancellationToken cancellation)
        => RequestAsync(HttpMethod.Post, "desktop/licenses/pickup", new { sku = product.Sku }, cancellation);
    public Task<string> SynchronizeAsync(PaidLicense license, CancellationToken cancellation)
        => RequestAsync(HttpMethod.Post, "desktop/licenses/sync", new { license_id = license.LicenseId, sku = license.Sku }, cancellation);
    public Task<string> RedeemAsync(ActivationCodeRequest request, CancellationToken cancellation)
    {
        // The normalized code, not the caller's text, is what gets sent.
        var code = ActivationCode.Normalize(request.Code);
        // The device ID must match this client's DeviceId, and both IDs must survive a round trip
        // through the "D" format. Because ToString("D") writes lowercase, an uppercase GUID string
        // parses but fails the comparison and is rejected.
        if (request.DeviceId != DeviceId
            || !Guid.TryParseExact(request.DeviceId, "D", out var parsedDevice)
            || parsedDevice.ToString("D") != request.DeviceId
            || !Guid.TryParseExact(request.RequestId, "D", out var parsedRequest)
            || parsedRequest.ToString("D") != request.RequestId
            || !Product.IsValidSku(request.Sku))
        {
            throw new ArgumentException("INVALID_REDEMPTION_REQUEST");
        }
        var body = new
        {
            code,
            device_id = request.DeviceId,
            sku = request.Sku,
            request_id = request.RequestId
        };
        return RequestAsync(HttpMethod.Post, "desktop/activation-codes/redeem", body, cancellation);
    }
    /// <summary>
    /// Both registration members throw immediately, without contacting the server.
    /// </summary>
    public Task<DeviceChallenge> ChallengeAsync(IDeviceIdentity device, string publicKey, CancellationToken cancellation)
        => throw new EnrollmentRequiredException();
    public Task<RegisteredDevice> RegisterAsync(DeviceRegistrationRequest request, CancellationToken cancellation)
        => throw new EnrollmentRequiredException();
}
