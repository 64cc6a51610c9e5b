/*
 * Drives PaidActivationCoordinator over a DesktopAccessController. The tests cover polling
 * entitlements until a purchase appears, picking up and storing the licence, backing off on
 * failures and rate limits, and pausing after a maximum wait. They also cover one-shot startup
 * recovery, stopping, and waking a wait early. Delays and jitter are injected, so each wait
 * returns at once unless a test holds it, and timing is fixed.
 */
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class PaidActivationTests
{
    const string Entitlements = "desktop/entitlements", Pickup = "desktop/licenses/pickup";

    /// <summary>
    /// A one-element entitlement list for the world's SKU in the given state.
    /// </summary>
    static string Entitlement(World world, string state) => $"[{{\"sku\":\"{world.Product.Sku}\",\"state\":\"{state}\"}}]";

    static PaidActivationCoordinator Coordinator(DesktopAccessController access, Func<int, Task>? delay = null, IActivationIntentStore? intent = null, Func<DateTimeOffset>? clock = null)
    {
        var waits = 0;
        // The delay callback receives a 1-based count of the waits so far; random always returns
        // 0, which removes jitter.
        return new PaidActivationCoordinator(access, intent, delay: (_, _) => delay?.Invoke(++waits) ?? Task.CompletedTask, random: () => 0, clock: clock);
    }

    [Fact]
    public async Task Waiting_for_the_purchase_activates_once_the_entitlement_is_active()
    {
        var world = new World();
        var access = world.Controller();
        var license = world.License();
        world.Server.On(Entitlements, 200, "[]");
        var phases = new List<PaidActivationPhase>();
        // Entitlements is empty for the first two checks. The routes switch during the second
        // wait, so the third check finds ACTIVE and picks up the licence, giving Attempts 3.
        var coordinator = Coordinator(access, waits =>
        {
            // The purchase completes while the coordinator waits for the second time.
            if (waits == 2)
            {
                world.Server.On(Entitlements, 200, Entitlement(world, "ACTIVE"));
                world.Server.On(Pickup, 200, license);
            }
            return Task.CompletedTask;
        });
        coordinator.Changed += (_, _) => phases.Add(coordinator.Phase);

        await coordinator.StartWaitingAsync();

        Assert.Equal(PaidActivationPhase.Activated, coordinator.Phase);
        Assert.Equal(3, coordinator.Attempts);
        Assert.Contains(PaidActivationPhase.WaitingForPurchase, phases);
        Assert.Contains(PaidActivationPhase.RetrievingLicense, phases);
        Assert.True(access.IsPurchased);
        Assert.Equal(license, world.Store.ReadLicense(world.Product).Envelope);
        // Activation clears the remembered purchase.
        Assert.False(coordinator.HasPendingIntent);
    }

    [Fact]
    public async Task A_revoked_entitlement_or_a_forged_licence_ends_the_wait()
    {
        // Either outcome ends the wait with nothing stored and no purchase.
        async Task<PaidActivationPhase> Run(string state, Func<World, string> license)
        {
            var world = new World();
            world.Server.On(Entitlements, 200, Entitlement(world, state));
            world.Server.On(Pickup, 200, license(world));
            var access = world.Controller();
            var coordinator = Coordinator(access);
            await coordinator.StartWaitingAsync();
            Assert.False(access.IsPurchased);
            Assert.Empty(world.Store.Files);
            return coordinator.Phase;
        }

        Assert.Equal(PaidActivationPhase.LicenseRevoked, await Run("REVOKED", w => w.License()));
        // Broken flips one signature bit, so the pickup returns a licence that fails verification.
        Assert.Equal(PaidActivationPhase.InvalidLicense, await Run("ACTIVE", w => World.Broken(w.License())));
    }

    [Fact]
    public async Task Network_failures_back_off_doubling_up_to_the_maximum()
    {
        var world = new World();
        var delays = new List<TimeSpan>();
        PaidActivationCoordinator coordinator = null!;
        // No routes are registered, so every check fails as unreachable; the callback stops the
        // coordinator at the fifth delay.
        coordinator = new PaidActivationCoordinator(world.Controller(), delay: (delay, _) =>
        {
            delays.Add(delay);
            if (delays.Count == 5) coordinator.Stop(false);
            return Task.CompletedTask;
        }, random: () => 0);

        await coordinator.StartWaitingAsync(false);

        // With random 0, the backoff starts at 10 s, doubles to 20 and 40, then stays at the 60 s
        // ceiling.
        Assert.Equal(new[] { 10, 20, 40, 60, 60 }, delays.Select(d => (int)d.TotalSeconds));
        Assert.Equal(PaidActivationPhase.Cancelled, coordinator.Phase);
    }

    [Fact]
    public async Task Rate_limiting_waits_the_servers_retry_after_up_to_fifteen_minutes()
    {
        var world = new World();
        // The server asks for a one-hour Retry-After; the wait is capped at 900 s, and random 0.5
        // adds the remaining 1.5 s.
        world.Server.Routes[Entitlements] = _ =>
        {
            var response = Server.Reply(429, Server.Error("RATE_LIMITED"));
            response.Headers.RetryAfter = new(TimeSpan.FromHours(1));
            return response;
        };
        var delays = new List<TimeSpan>();
        PaidActivationCoordinator coordinator = null!;
        coordinator = new PaidActivationCoordinator(world.Controller(), delay: (delay, _) => { delays.Add(delay); coordinator.Stop(false); return Task.CompletedTask; }, random: () => 0.5);

        await coordinator.StartWaitingAsync(false);

        Assert.Equal(TimeSpan.FromSeconds(901.5), Assert.Single(delays));
    }

    [Fact]
    public async Task Waiting_pauses_after_the_maximum_wait()
    {
        var world = new World();
        world.Server.On(Entitlements, 200, "[]");
        var now = DateTimeOffset.UnixEpoch;
        // Each wait advances the clock 31 minutes; the coordinator reaches Paused after two checks
        // and keeps the intent.
        var coordinator = Coordinator(world.Controller(), _ => { now += TimeSpan.FromMinutes(31); return Task.CompletedTask; }, clock: () => now);

        await coordinator.StartWaitingAsync();

        Assert.Equal((PaidActivationPhase.Paused, 2), (coordinator.Phase, coordinator.Attempts));
        Assert.True(coordinator.HasPendingIntent);
    }

    [Fact]
    public async Task Startup_recovery_tries_once_and_keeps_the_intent()
    {
        var world = new World();
        // With no routes, recovery makes one check, ends in NetworkUnavailable, is no longer
        // running and leaves the intent in place.
        var intent = new MemoryActivationIntentStore();
        intent.MarkPending(world.Product);
        var coordinator = Coordinator(world.Controller(), intent: intent);

        await coordinator.StartStartupRecoveryAsync();

        Assert.Equal((PaidActivationPhase.NetworkUnavailable, 1), (coordinator.Phase, coordinator.Attempts));
        Assert.False(coordinator.IsRunning);
        Assert.True(coordinator.HasPendingIntent);
    }

    [Fact]
    public async Task Stopping_with_clear_cancels_the_wait_and_forgets_the_purchase()
    {
        var world = new World();
        world.Server.On(Entitlements, 200, "[]");
        PaidActivationCoordinator coordinator = null!;
        // Stop(true) during the first wait cancels the loop and also clears the intent.
        coordinator = Coordinator(world.Controller(), _ => { coordinator.Stop(true); return Task.CompletedTask; });

        await coordinator.StartWaitingAsync();

        Assert.Equal(PaidActivationPhase.Cancelled, coordinator.Phase);
        Assert.False(coordinator.HasPendingIntent);
    }

    [Fact]
    public async Task Checking_now_wakes_a_waiting_loop()
    {
        var world = new World();
        world.Server.On(Entitlements, 200, "[]");
        var waiting = new TaskCompletionSource();
        // This delay never ends on its own, only through its cancellation token; waiting signals
        // that the loop has reached its first wait.
        var coordinator = new PaidActivationCoordinator(world.Controller(), delay: (_, cancellation) => { waiting.TrySetResult(); return Task.Delay(Timeout.Infinite, cancellation); });

        var running = coordinator.StartWaitingAsync(false);
        await waiting.Task;
        world.Server.On(Entitlements, 200, Entitlement(world, "REVOKED"));
        // CheckNowAsync ends the pending wait, so a second check runs and sees REVOKED; the
        // ten-second bound keeps a hung loop from stalling the test.
        await coordinator.CheckNowAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(running.IsCompleted);
        Assert.Equal((PaidActivationPhase.LicenseRevoked, 2), (coordinator.Phase, coordinator.Attempts));
    }
}
