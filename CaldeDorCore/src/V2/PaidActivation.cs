/*
 * Drives a cancellable loop that asks DesktopAccessController.CheckPurchasedLicenseAsync whether a
 * paid license exists. It maps each result or exception to a PaidActivationPhase, raises Changed
 * whenever the phase is written and raises Activated on success. The start methods open a session
 * under _gate, which creates a CancellationTokenSource, a wake signal and a new generation number.
 * RunAsync carries that number and rechecks it before every state write, so a loop that was
 * stopped, replaced or disposed stops touching state. Startup recovery ends after one attempt
 * unless it is switched to waiting mode, which retries with backoff until activation, a terminal
 * outcome, MaxWait or Stop.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeDor.Core.V2;
public enum PaidActivationMode
{
    None,
    StartupRecovery,
    Waiting
}

/// <summary>Observable lifecycle independent from the final paid-license state.</summary>
public enum PaidActivationPhase
{
    Idle,
    Checking,
    Backoff,
    RetrievingLicense,
    WaitingForPurchase,
    Activated,
    Paused,
    Cancelled,
    StartupUnavailable,
    LicenseRevoked,
    ProductBlocked,
    ProductUnavailable,
    AccountRestricted,
    NetworkUnavailable,
    RateLimited,
    EnrollmentRequired,
    InvalidLicense
}

/// <summary>
/// Owns one cancellable paid-license lifecycle. All timing is injectable so tests can
/// run without waiting.
/// </summary>
public sealed class PaidActivationCoordinator : IDisposable
{
    private readonly DesktopAccessController _access;
    private readonly Product _product;
    private readonly IActivationIntentStore _intent;
    private readonly PaidActivationTiming _timing;
    /// <summary>
    /// Defaults to Task.Delay; tests can substitute a function that completes at once.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<double> _random;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Guards _session, _wake, _generation and _disposed, and the Mode changes made by the start
    /// methods.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null exactly while a loop owns the session; IsRunning reports this.
    /// </summary>
    private CancellationTokenSource? _session;
    /// <summary>
    /// Completing it cuts the current backoff wait short; WaitAsync replaces it once it has been
    /// consumed.
    /// </summary>
    private TaskCompletionSource? _wake;
    /// <summary>
    /// Task of the last started loop, returned when a start call does nothing so callers await the
    /// existing loop.
    /// </summary>
    private Task _running = Task.CompletedTask;
    /// <summary>
    /// Raised by Begin, Stop and Dispose; a loop holding an older number is stale, and Set and
    /// Finish ignore it.
    /// </summary>
    private int _generation;
    private bool _disposed;

    public PaidActivationCoordinator(
        DesktopAccessController access,
        IActivationIntentStore? intent = null,
        PaidActivationTiming? timing = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? random = null,
        Func<DateTimeOffset>? clock = null)
    {
        _access = access;
        // The Product constructor throws ArgumentException when access.Sku fails
        // Product.IsValidSku.
        _product = new(access.Sku);
        _intent = intent ?? new MemoryActivationIntentStore();
        _timing = timing ?? PaidActivationTiming.Default;
        _delay = delay ?? Task.Delay;
        _random = random ?? Random.Shared.NextDouble;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public PaidActivationPhase Phase { get; private set; }
    public PaidActivationMode Mode { get; private set; }
    public bool HasPendingIntent => !_disposed && _intent.IsPending(_product);
    public bool IsRunning { get { lock (_gate) return _session is not null; } }
    public int Attempts { get; private set; }
    /// <summary>
    /// Startup recovery only runs when a check could change anything: not purchased yet, enrolled
    /// locally and not locally revoked.
    /// </summary>
    public bool CanCheckOnline =>
        !_disposed &&
        !_access.IsPurchased &&
        _access.HasLocalEnrollment &&
        _access.LocalLicenseState != DesktopAccessState.Revoked;

    public event EventHandler? Changed;
    public event EventHandler? Activated;

    public Task StartStartupRecoveryAsync()
    {
        int generation;
        CancellationToken token;
        lock (_gate)
        {
            // When nothing starts, the caller gets the running loop's task, or an already
            // completed one.
            if (_disposed || _session is not null || !CanCheckOnline) return _running;
            (generation, token) = Begin(PaidActivationMode.StartupRecovery);
        }
        // The loop starts after _gate is released, so its first Set and the Changed handlers run
        // without the gate held.
        return _running = RunAsync(generation, token);
    }

    public Task StartWaitingAsync(bool rememberIntent = true)
    {
        int generation;
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed || _access.IsPurchased) return _running;
            // The intent is recorded even when a loop is already running.
            if (rememberIntent) _intent.MarkPending(_product);
            if (_session is not null)
            {
                // An existing startup-recovery loop is switched to waiting mode and woken.
                // RunAsync reads Mode after each attempt, so that loop now retries instead of
                // finishing.
                Mode = PaidActivationMode.Waiting;
                _wake?.TrySetResult();
                return _running;
            }
            (generation, token) = Begin(PaidActivationMode.Waiting);
        }
        return _running = RunAsync(generation, token);
    }

    public Task CheckNowAsync()
    {
        lock (_gate)
        {
            // Only a waiting loop is simply woken. With no session, or a startup session, the call
            // falls through to StartWaitingAsync, which marks intent and starts or switches the
            // loop.
            if (_session is not null && Mode == PaidActivationMode.Waiting)
            {
                _wake?.TrySetResult();
                return _running;
            }
        }
        return StartWaitingAsync();
    }

    public void Stop(bool clearIntent)
    {
        var wasActive = false;
        lock (_gate)
        {
            if (clearIntent) _intent.Clear(_product);
            // Clearing intent counts as activity, so Changed fires and the phase becomes Cancelled
            // even with no loop running.
            wasActive = _session is not null || clearIntent;
            // The generation is bumped before cancelling, so the old loop's later Set and Finish
            // calls are dropped before it observes cancellation.
            _generation++;
            _session?.Cancel();
            _session?.Dispose();
            _session = null;
            _wake = null;
            // A finished activation keeps its Activated phase after Stop.
            if (wasActive && Phase != PaidActivationPhase.Activated)
            {
                Phase = PaidActivationPhase.Cancelled;
                Mode = PaidActivationMode.None;
            }
        }
        if (wasActive) Changed?.Invoke(this, EventArgs.Empty);
    }

    private (int generation, CancellationToken token) Begin(PaidActivationMode mode)
    {
        var cancellation = new CancellationTokenSource();
        _session = cancellation;
        // Continuations run asynchronously because TrySetResult is called while _gate is held, so
        // the waiting loop never resumes inline inside that lock.
        _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Mode = mode;
        Attempts = 0;
        // The pre-increment returns the new generation, which the loop captures.
        return (++_generation, cancellation.Token);
    }

    private bool Current(int generation)
    {
        lock (_gate) return !_disposed && generation == _generation;
    }

    private void Set(int generation, PaidActivationPhase phase)
    {
        lock (_gate)
        {
            if (_disposed || generation != _generation) return;
            Phase = phase;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task RunAsync(int generation, CancellationToken token)
    {
        // MaxWait is measured from the loop's start, so wakes and retries do not extend it.
        var started = _clock();
        var networkFailures = 0;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Set(generation, PaidActivationPhase.Checking);
                PaidActivationPhase outcome;
                Attempts++;
                TimeSpan? retryAfter = null;
                using (var attemptDeadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Mode is read on every attempt, so a loop switched to waiting mode uses
                    // AttemptDeadline from then on.
                    attemptDeadline.CancelAfter(Mode == PaidActivationMode.StartupRecovery
                        ? _timing.StartupDeadline
                        : _timing.AttemptDeadline);
                    try
                    {
                        var check = await _access.CheckPurchasedLicenseAsync(
                            attemptDeadline.Token,
                            () => Set(generation, PaidActivationPhase.RetrievingLicense));
                        outcome = check switch
                        {
                            PaidCheckOutcome.Activated => PaidActivationPhase.Activated,
                            PaidCheckOutcome.LicenseRevoked => PaidActivationPhase.LicenseRevoked,
                            PaidCheckOutcome.InvalidLicense => PaidActivationPhase.InvalidLicense,
                            _ => PaidActivationPhase.WaitingForPurchase
                        };
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        outcome = PaidActivationPhase.NetworkUnavailable;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        outcome = Classify(ex, out retryAfter);
                    }
                }

                token.ThrowIfCancellationRequested();
                // The session may have been stopped or replaced while the check was awaited.
                if (!Current(generation)) return;
                // Activation counts only when the controller also reports IsPurchased afterwards.
                if (outcome == PaidActivationPhase.Activated && _access.IsPurchased)
                {
                    _intent.Clear(_product);
                    Finish(generation, PaidActivationPhase.Activated);
                    Activated?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // Revoked, invalid, enrollment-required, blocked, unavailable and restricted
                // outcomes end the session and clear the intent.
                if (outcome is not (
                    PaidActivationPhase.WaitingForPurchase or
                    PaidActivationPhase.NetworkUnavailable or
                    PaidActivationPhase.RateLimited))
                {
                    _intent.Clear(_product);
                    Finish(generation, outcome);
                    return;
                }

                // Counts consecutive network failures for exponential backoff. A waiting or
                // rate-limited outcome resets it to zero.
                networkFailures = outcome == PaidActivationPhase.NetworkUnavailable ? networkFailures + 1 : 0;
                // Startup recovery ends here with the retryable outcome as its final phase.
                if (Mode != PaidActivationMode.Waiting)
                {
                    Finish(generation, outcome);
                    return;
                }
                if (_clock() - started >= _timing.MaxWait)
                {
                    // Pausing leaves the intent in place, so HasPendingIntent stays true for a
                    // later restart.
                    Finish(generation, PaidActivationPhase.Paused);
                    return;
                }
                // During the wait, Phase shows the last retryable outcome.
                Set(generation, outcome);
                await WaitAsync(NextDelay(outcome, networkFailures, retryAfter), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private void Finish(int generation, PaidActivationPhase phase)
    {
        lock (_gate)
        {
            if (_disposed || generation != _generation) return;
            Phase = phase;
            _session?.Dispose();
            _session = null;
            _wake = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task WaitAsync(TimeSpan delay, CancellationToken token)
    {
        Task wake;
        lock (_gate) wake = _wake?.Task ?? Task.CompletedTask;
        // WhenAny does not throw when the delay is cancelled; cancellation surfaces only through
        // the token check below.
        await Task.WhenAny(_delay(delay, token), wake);
        lock (_gate)
        {
            // Only a consumed signal is replaced. A wake that arrives during a check leaves _wake
            // completed, so the next wait is skipped entirely.
            if (_wake?.Task.IsCompleted == true)
                _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        token.ThrowIfCancellationRequested();
    }

    private TimeSpan NextDelay(
        PaidActivationPhase outcome,
        int networkFailures,
        TimeSpan? retryAfter)
    {
        // Network failures double from NetworkBackoffStart, with the shift capped at 16 and the
        // result capped at NetworkBackoffMax. For example, a 5 s start gives 20 s on the third
        // consecutive failure. Rate limits honour the server's retryAfter, and plain waiting uses
        // FirstInterval for the first FirstIntervalChecks attempts.
        var baseDelay = outcome switch
        {
            PaidActivationPhase.NetworkUnavailable => TimeSpan.FromTicks(Math.Min(
                _timing.NetworkBackoffMax.Ticks,
                _timing.NetworkBackoffStart.Ticks << Math.Min(networkFailures - 1, 16))),
            PaidActivationPhase.RateLimited => retryAfter ?? _timing.RateLimitDelay,
            _ => Attempts <= _timing.FirstIntervalChecks ? _timing.FirstInterval : _timing.SteadyInterval
        };
        // The random value is clamped to 0..1, so the delay lands between baseDelay and baseDelay
        // plus Jitter.
        return baseDelay + TimeSpan.FromTicks((long)(_timing.Jitter.Ticks * Math.Min(1d, Math.Max(0d, _random()))));
    }

    /// <summary>
    /// Only V2ApiException sets retryAfter. Unrecognised API codes and every other unmatched
    /// exception map to NetworkUnavailable, so the loop treats them as retryable.
    /// </summary>
    public static PaidActivationPhase Classify(Exception ex, out TimeSpan? retryAfter)
    {
        retryAfter = null;
        if (ex is EnrollmentRequiredException)
            return PaidActivationPhase.EnrollmentRequired;
        if (ex is V2ApiException api)
        {
            retryAfter = api.RetryAfter;
            return api.Code switch
            {
                "RATE_LIMITED" => PaidActivationPhase.RateLimited,
                "PRODUCT_BLOCKED" => PaidActivationPhase.ProductBlocked,
                "PRODUCT_NOT_AVAILABLE" => PaidActivationPhase.ProductUnavailable,
                "ACCOUNT_RESTRICTED" => PaidActivationPhase.AccountRestricted,
                "ENROLLMENT_REQUIRED" => PaidActivationPhase.EnrollmentRequired,
                "LICENSE_REVOKED" => PaidActivationPhase.LicenseRevoked,
                _ => PaidActivationPhase.NetworkUnavailable
            };
        }
        if (ex is HttpRequestException or IOException or
            System.Text.Json.JsonException or InvalidDataException or FormatException or
            UnauthorizedAccessException or TimeoutException)
            return PaidActivationPhase.NetworkUnavailable;
        return PaidActivationPhase.NetworkUnavailable;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // As in Stop, the bump makes any in-flight loop stale. Unlike Stop, Phase is left
            // unchanged and no Changed event is raised.
            _generation++;
            _session?.Cancel();
            _session?.Dispose();
            _session = null;
            _wake = null;
        }
        // Handlers are dropped after the lock is released, so subscribers are no longer
        // referenced.
        Changed = null;
        Activated = null;
    }
}
