/*
 * Decides whether this desktop install may be entered through a verified paid license or a started
 * trial, and reports that as State, CanEnter and LastError. Local reads verify the stored license
 * and its latest decision against the device enrollment. Network methods start trials, pick up or
 * redeem licenses, and fetch newer decisions through the client. A one-slot semaphore serialises
 * every public async operation except SynchronizePurchasedAsync. Most operations also link the
 * caller's token to a lifetime token that Dispose cancels. Expected failures are turned into
 * states and error codes, and the trial, pickup and redeem methods rethrow after recording them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Core.Legacy;

namespace CaldeDor.Core.V2;

/// <summary>
/// Thrown when no verified enrollment exists, or when it does not match the client's device.
/// Callers turn it into the EnrollmentRequired state.
/// </summary>
public sealed class EnrollmentRequiredException : Exception;
public sealed class TrialExhaustedException : Exception;

public enum DesktopAccessState { Empty, Purchased, Revoked, EnrollmentRequired, InvalidLicense, TrialStarted, TrialAvailable, TrialExhausted, ProductBlocked, ConnectionUnavailable, ActivationPending, Closed }
public enum PaidCheckOutcome { NotPurchased, Activated, LicenseRevoked, InvalidLicense }
public interface IAccessPolicy { bool CanEnter { get; } }

public sealed class DesktopAccessController : IAccessPolicy, IDisposable {
    private readonly IDeviceIdentity _device;
    private readonly Product _product;
    private readonly ILicenseVerifier _verifier;
    private readonly ILicenseStore _store;
    private readonly IDesktopV2Client _client;
    private readonly ILocalDeviceEnrollmentProvider _enrollmentProvider;
    /// <summary>
    /// Allows one access operation at a time, so State, _license and _redemption are not changed by
    /// two flows at once.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Dispose cancels this token. Linked operations then stop waiting for the semaphore and abort
    /// any in-flight client call.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The process ID and the 32-byte random nonce are fixed for the controller's lifetime and are
    /// sent with every trial start request.
    /// </summary>
    private readonly string _processId = Guid.NewGuid().ToString("D");
    private readonly string _nonce = LegacyConvert.ToHexString(LegacyRandom.GetBytes(32));
    private DeviceEnrollment? _enrollment;
    private bool _closed;
    private PaidLicense? _license;
    /// <summary>
    /// Kept after a failed redemption, so a retry with the same code reuses the same request ID.
    /// </summary>
    private ActivationCodeRequest? _redemption;
    public IDesktopProvisioning? Provisioning { get; }
    public string Username => _device.Username;
    public PlanGrade Grade => (PlanGrade)_product.Grade;
    public string Sku => _product.Sku;
    public DesktopAccessState State { get; private set; }
    /// <summary>
    /// Holds the outcome of the last local read or accepted license. Unlike State, it is not
    /// overwritten by transient states such as ActivationPending. PickupLicenseAsync reads it to
    /// find a locally revoked license.
    /// </summary>
    public DesktopAccessState LocalLicenseState { get; private set; }
    public string? LastError { get; private set; }
    public int? TrialRemaining { get; private set; }
    public bool IsPurchased => !_closed && State == DesktopAccessState.Purchased;
    /// <summary>
    /// A started trial grants entry just as a purchase does. Once the controller is disposed, entry
    /// is always denied.
    /// </summary>
    public bool CanEnter => !_closed && (State == DesktopAccessState.Purchased || State == DesktopAccessState.TrialStarted);

    public DesktopAccessController(
        IDeviceIdentity device, Product product, ILicenseVerifier verifier, ILicenseStore store,
        IDesktopV2Client client, ILocalDeviceEnrollmentProvider? enrollmentProvider = null,
        IDesktopProvisioning? provisioning = null, bool deferLocalLicenseRead = false) {
        _device = device; _product = product; _verifier = verifier; _store = store; _client = client;
        _enrollmentProvider = enrollmentProvider ?? new UnprovisionedDeviceEnrollment();
        Provisioning = provisioning;
        // With deferLocalLicenseRead set, no store or enrollment I/O happens here, and the caller
        // is expected to run VerifyStartupLicenseAsync.
        if (!deferLocalLicenseRead) ReadLocalAccess();
    }

    public async Task VerifyStartupLicenseAsync(CancellationToken cancellation = default) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        try {
            // A trial already started is kept rather than replaced by a re-read of local storage.
            if (_closed || State == DesktopAccessState.TrialStarted) return;
            // Clears the cached enrollment so the identity is read again from the provider.
            _license = null; _enrollment = null;
            LocalLicenseState = State = DesktopAccessState.Empty;
            ReadLocalAccess();
        }
        finally { _operation.Release(); }
    }

    private void ReadLocalAccess() {
        try {
            var read = _store.ReadLicense(_product);
            // An absent license returns before the final line, so LocalLicenseState keeps its
            // earlier value.
            if (read.Status == StoreReadStatus.Absent) return;
            if (read.Status != StoreReadStatus.Present) throw new InvalidDataException("Corrupt license storage.");
            // Enrollment() may throw EnrollmentRequiredException, which leads to the
            // EnrollmentRequired state below.
            _license = _verifier.VerifyLicense(read.Envelope!, _device, _product, Enrollment());
            var decision = _store.ReadDecision(_product);
            if (decision.Status == StoreReadStatus.Corrupt) throw new InvalidDataException("Corrupt decision storage.");
            // Set before the decision is checked. A failing decision check is caught below and
            // replaces this state with InvalidLicense.
            State = DesktopAccessState.Purchased;
            if (decision.Status == StoreReadStatus.Present) {
                var id = DecisionLicenseId(decision.Envelope!);
                // A decision for this license ID either revokes it or must verify cleanly, being
                // verified again in the second branch. A decision for a different license ID makes
                // the whole local state invalid.
                if (id == _license.LicenseId && _verifier.VerifyDecision(decision.Envelope!, _license).Status == "REVOKED")
                    State = DesktopAccessState.Revoked;
                else if (id == _license.LicenseId) _verifier.VerifyDecision(decision.Envelope!, _license);
                else throw new InvalidDataException("License recovery requires authenticated decision replacement.");
            }
        } catch (EnrollmentRequiredException) { State = DesktopAccessState.EnrollmentRequired; LastError = "LOCAL_ENROLLMENT_REQUIRED"; }
        catch (Exception ex) when (IsSafeFailure(ex)) { State = DesktopAccessState.InvalidLicense; LastError = "INVALID_LOCAL_ARTIFACT"; }
        // Reached after success and after either handled failure.
        LocalLicenseState = State;
    }
    public async Task ReloadProvisionedIdentityAsync(CancellationToken cancellation = default) {
        await _operation.WaitAsync(cancellation);
        try {
            // Does nothing when entry is already allowed. Only the caller's token applies here,
            // not the lifetime token.
            if (CanEnter || _closed) return;
            _enrollment = null;
            ReadLocalAccess();
        } finally { _operation.Release(); }
    }

    public bool HasLocalEnrollment {
        get {
            if (_closed) return false;
            // The first successful read is cached in _enrollment, so later calls skip the
            // provider.
            try { return Enrollment() is not null; } catch (Exception ex) when (ex is EnrollmentRequiredException || IsSafeFailure(ex)) { return false; }
        }
    }

    /// <summary>
    /// Stricter than ReadLocalAccess: a present decision must belong to the same license ID and be
    /// ACTIVE. On any rejection or expected failure, it returns false and leaves State untouched.
    /// </summary>
    private bool AdoptStoredLicense() {
        try {
            var read = _store.ReadLicense(_product);
            if (read.Status != StoreReadStatus.Present) return false;
            var license = _verifier.VerifyLicense(read.Envelope!, _device, _product, Enrollment());
            var decision = _store.ReadDecision(_product);
            if (decision.Status == StoreReadStatus.Corrupt) return false;
            if (decision.Status == StoreReadStatus.Present &&
                (DecisionLicenseId(decision.Envelope!) != license.LicenseId || _verifier.VerifyDecision(decision.Envelope!, license).Status != "ACTIVE")) return false;
            _license = license;
            LocalLicenseState = State = DesktopAccessState.Purchased;
            LastError = null;
            return true;
        } catch (Exception ex) when (ex is EnrollmentRequiredException || IsSafeFailure(ex)) { return false; }
    }
    /// <summary>
    /// Caches only a non-null identity. A missing one throws, and the next call asks the provider
    /// again.
    /// </summary>
    private DeviceEnrollment Enrollment() => _enrollment ??= _enrollmentProvider.ReadVerifiedIdentity() ?? throw new EnrollmentRequiredException();
    private DeviceEnrollment OnlineEnrollment() {
        var enrollment = Enrollment();
        // Network calls go out under the client's device ID, so it must match the enrolled device.
        if (_client.DeviceId != enrollment.DeviceId) throw new EnrollmentRequiredException();
        return enrollment;
    }
    /// <summary>
    /// Reads payload.license_id without verification. Callers use it only to compare IDs before or
    /// alongside VerifyDecision.
    /// </summary>
    private static string DecisionLicenseId(string envelope) { using var doc = StrictJson.Parse(envelope); return doc.RootElement.GetProperty("payload").GetProperty("license_id").GetString()!; }

    public async Task RefreshTrialStatusAsync(CancellationToken cancellation = default) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        try {
            if (CanEnter || _closed) return;
            OnlineEnrollment();
            var remaining = await _client.GetTrialStatusAsync(_product, linked.Token);
            // Cancellation is checked again after the await, so a result that arrives after
            // Dispose or a caller cancel is discarded.
            linked.Token.ThrowIfCancellationRequested();
            // Counts from 0 to 2 are accepted. For example, 3 throws and ends as
            // ConnectionUnavailable.
            if (remaining is < 0 or > 2) throw new InvalidDataException("Invalid trial count.");
            TrialRemaining = remaining;
            State = remaining > 0 ? DesktopAccessState.TrialAvailable : DesktopAccessState.TrialExhausted;
            LastError = null;
        } catch (TrialExhaustedException) {
            // The _closed guards keep the Closed state if Dispose ran while the call was in
            // progress.
            if (!_closed) { State = DesktopAccessState.TrialExhausted; TrialRemaining = 0; }
        } catch (V2ApiException ex) when (ex.Code == "PRODUCT_BLOCKED") {
            if (!_closed) { State = DesktopAccessState.ProductBlocked; LastError = ex.Code; }
        } catch (EnrollmentRequiredException) {
            if (!_closed) { State = DesktopAccessState.EnrollmentRequired; LastError = "ENROLLMENT_REQUIRED"; }
        } catch (Exception ex) when (IsSafeFailure(ex)) {
            if (!_closed) { State = DesktopAccessState.ConnectionUnavailable; LastError = "STATUS_UNAVAILABLE"; }
        } finally { _operation.Release(); }
    }

    public async Task StartTrialAsync(CancellationToken cancellation = default) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        try {
            // After Dispose, the cancelled lifetime token makes the semaphore wait or the next
            // line throw OperationCanceledException.
            if (CanEnter) return;
            linked.Token.ThrowIfCancellationRequested();
            var enrollment = OnlineEnrollment();
            // The enrollment check comes before the device availability check, and either failure
            // ends as EnrollmentRequired.
            if (!_device.IsAvailable) throw new EnrollmentRequiredException();
            var request = new TrialStartRequest(enrollment.DeviceId, _product.Sku, _nonce, _processId);
            var response = await _client.StartTrialAsync(request, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            // A count of 0 or 1 is accepted after a start.
            if (response.Remaining is < 0 or > 1) throw new InvalidDataException("Invalid trial remaining count.");
            SignedArtifactVerifier.Timestamp(response.ServerTime);
            // The grant is checked against the request, which carries the device ID, SKU, nonce
            // and process ID.
            _verifier.VerifyTrial(response.Grant, request, _product);
            TrialRemaining = response.Remaining;
            State = DesktopAccessState.TrialStarted;
            LastError = null;
        } catch (TrialExhaustedException) {
            if (!_closed) { State = DesktopAccessState.TrialExhausted; TrialRemaining = 0; }
            // Unlike RefreshTrialStatusAsync, every handled failure here is recorded and then
            // rethrown to the caller.
            throw;
        } catch (V2ApiException ex) when (ex.Code == "PRODUCT_BLOCKED") {
            if (!_closed) { State = DesktopAccessState.ProductBlocked; LastError = ex.Code; }
            throw;
        } catch (EnrollmentRequiredException) {
            if (!_closed) State = DesktopAccessState.EnrollmentRequired;
            throw;
        } catch (Exception ex) when (IsSafeFailure(ex)) {
            if (!_closed) { State = DesktopAccessState.ConnectionUnavailable; LastError = "TRIAL_START_FAILED"; }
            throw;
        } finally { _operation.Release(); }
    }

    public async Task PickupLicenseAsync(CancellationToken cancellation = default) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        // Captured after the semaphore is held, so the catch restores the state this operation
        // started from.
        var previous = State;
        try {
            linked.Token.ThrowIfCancellationRequested();
            if (IsPurchased) return;
            var enrollment = OnlineEnrollment();
            // A started trial keeps its state, so CanEnter stays true while the pickup runs.
            if (previous != DesktopAccessState.TrialStarted) State = DesktopAccessState.ActivationPending;
            string envelope;
            // A license revoked locally can only be restored by a newer ACTIVE decision from the
            // server, which is persisted. A plain pickup is used otherwise.
            if (LocalLicenseState == DesktopAccessState.Revoked && _license is { } revokedLicense) {
                var stateJson = await _client.SynchronizeAsync(revokedLicense, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                var decision = _verifier.VerifyDecision(stateJson, revokedLicense);
                if (decision.Status != "ACTIVE" || !PersistDecision(revokedLicense, stateJson, decision))
                    throw new InvalidDataException("No newer authenticated recovery decision.");
                LocalLicenseState = State = DesktopAccessState.Purchased;
                LastError = null;
                return;
            }
            envelope = await _client.PickupAsync(_product, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            AcceptPickedUpLicense(envelope, enrollment);
        } catch {
            // Any failure, including cancellation, rolls State back. LocalLicenseState and
            // _license are left as they were.
            if (!_closed) State = previous;
            throw;
        } finally { _operation.Release(); }
    }

    public async Task RedeemActivationCodeAsync(string input, CancellationToken cancellation = default) {
        // The code is normalised before the semaphore is taken, so malformed input is rejected
        // without touching State.
        var code = ActivationCode.Normalize(input);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        var previous = State;
        try {
            linked.Token.ThrowIfCancellationRequested();
            if (IsPurchased) return;
            var enrollment = OnlineEnrollment();
            // A retry with the same code keeps its request ID. A different code gets a new GUID.
            if (_redemption?.Code != code) _redemption = new ActivationCodeRequest(
                code, enrollment.DeviceId, _product.Sku, Guid.NewGuid().ToString("D"));
            if (previous != DesktopAccessState.TrialStarted) State = DesktopAccessState.ActivationPending;
            var envelope = await _client.RedeemAsync(_redemption, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            AcceptPickedUpLicense(envelope, enrollment);
            // Cleared only after the license is accepted, so failures keep the request for a
            // retry.
            _redemption = null;
        } catch {
            if (!_closed) State = previous;
            throw;
        } finally { _operation.Release(); }
    }

    /// <summary>
    /// One paid-activation check: a licence already held or stored, else the account's entitlement
    /// for this SKU, picked up once it is ACTIVE. Network, API and enrollment failures propagate.
    /// </summary>
    public async Task<PaidCheckOutcome> CheckPurchasedLicenseAsync(CancellationToken cancellation, Action retrieving) {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _operation.WaitAsync(linked.Token);
        try {
            // A license already held or stored needs no network call.
            if (IsPurchased || AdoptStoredLicense()) return PaidCheckOutcome.Activated;
            var enrollment = OnlineEnrollment();
            var entitlements = await _client.GetEntitlementsAsync(linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            // Uses the first entitlement whose SKU matches. With none, state is null and the
            // result is NotPurchased.
            var state = entitlements.FirstOrDefault(e => e.Sku == _product.Sku)?.State;
            if (state == "REVOKED") return PaidCheckOutcome.LicenseRevoked;
            if (state != "ACTIVE") return PaidCheckOutcome.NotPurchased;
            // The callback runs only when an ACTIVE entitlement is about to be picked up.
            retrieving();
            var envelope = await _client.PickupAsync(_product, linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            // Only verification and parse failures become InvalidLicense. Other exceptions, such
            // as IOException from the store, propagate.
            try { AcceptPickedUpLicense(envelope, enrollment); }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or CryptographicException or FormatException or InvalidOperationException or KeyNotFoundException) { return PaidCheckOutcome.InvalidLicense; }
            return PaidCheckOutcome.Activated;
        } finally { _operation.Release(); }
    }

    /// <summary>
    /// Verifies the envelope and writes it under the store's write lock. An existing decision must
    /// be present, readable and not REVOKED for this license. A corrupt decision counts as a
    /// conflict.
    /// </summary>
    private void AcceptPickedUpLicense(string envelope, DeviceEnrollment enrollment) {
        var license = _verifier.VerifyLicense(envelope, _device, _product, enrollment);
        // The license must name the same device the client calls as.
        if (_client.DeviceId != license.DeviceId) throw new InvalidDataException("Pickup device ID mismatch.");
        using (_store.AcquireWriteLock(_product)) {
            var decision = _store.ReadDecision(_product);
            if (decision.Status is not StoreReadStatus.Absent)
                if (decision.Status is not StoreReadStatus.Present || _verifier.VerifyDecision(decision.Envelope!, license).Status == "REVOKED")
                    throw new InvalidDataException("License has a local revocation or recovery conflict.");
            _store.WriteLicense(_product, envelope);
        }
        // In-memory state changes only after the write succeeds.
        _license = license; LocalLicenseState = State = DesktopAccessState.Purchased; LastError = null;
    }

    /// <summary>
    /// Runs on the thread pool without the semaphore, using the license captured now. Failures only
    /// set LastError.
    /// </summary>
    public Task SynchronizePurchasedAsync(CancellationToken cancellation = default) {
        var license = IsPurchased ? _license : null;
        return license is null ? Task.CompletedTask : Task.Run(async () => {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
            try {
                var stateJson = await _client.SynchronizeAsync(license, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                var decision = _verifier.VerifyDecision(stateJson, license);
                PersistDecision(license, stateJson, decision);
            } catch (Exception ex) when (IsSafeFailure(ex) || ex is EnrollmentRequiredException) { LastError = "SYNC_UNAVAILABLE_OR_INVALID"; }
        });
    }

    /// <summary>
    /// Under the write lock, the decision is stored only if the stored license still verifies with
    /// the same ID and the stored decision's version is strictly lower. For example, a stored
    /// version of 5 with a new version of 5 returns false, while a new version of 6 is written.
    /// </summary>
    private bool PersistDecision(PaidLicense license, string envelope, LicenseDecision decision) {
        using (_store.AcquireWriteLock(_product)) {
            var currentLicense = _store.ReadLicense(_product);
            if (currentLicense.Status != StoreReadStatus.Present || _verifier.VerifyLicense(currentLicense.Envelope!, _device, _product, Enrollment()).LicenseId != license.LicenseId) return false;
            var current = _store.ReadDecision(_product);
            if (current.Status == StoreReadStatus.Corrupt) throw new InvalidDataException("Corrupt decision.");
            if (current.Status == StoreReadStatus.Present && _verifier.VerifyDecision(current.Envelope!, license).Version >= decision.Version) return false;
            _store.WriteDecision(_product, envelope);
            return true;
        }
    }

    /// <summary>
    /// Failures counted as expected. Any other exception type propagates to the caller, including
    /// out of the constructor.
    /// </summary>
    private static bool IsSafeFailure(Exception ex) => ex is IOException or InvalidDataException or JsonException
        or CryptographicException or FormatException or InvalidOperationException or ArgumentException
        or UnauthorizedAccessException or HttpRequestException or OperationCanceledException or V2ApiException or KeyNotFoundException;

    /// <summary>
    /// Clears licence and redemption data and then cancels the lifetime token. Operations still
    /// running see cancellation, and their _closed guards keep the Closed state.
    /// </summary>
    public void Dispose() {
        _closed = true; State = DesktopAccessState.Closed; TrialRemaining = null;
        _license = null; _redemption = null;
        _lifetime.Cancel();
    }
}
