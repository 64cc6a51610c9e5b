using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class PaidActivationTests
{
    const string Entitlements = "desktop/entitlements", Pickup = "desktop/licenses/pickup";

    static PaidActivationCoordinator Coordinator(World world, DesktopAccessController access, Func<int, Task>? delay = null, IActivationIntentStore? intent = null, Func<DateTimeOffset>? clock = null)
    {
        var waits = 0;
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
        var coordinator = Coordinator(world, access, waits =>
        {
            // The purchase completes while the coordinator waits for the second time.
            if (waits == 2)
            {
                world.Server.On(Entitlements, 200, $"[{{\"sku\":\"{world.Product.Sku}\",\"state\":\"ACTIVE\"}}]");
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
        Assert.False(coordinator.HasPendingIntent);
    }

    [Fact]
    public async Task A_revoked_entitlement_or_a_forged_licence_ends_the_wait()
    {
        async Task<PaidActivationPhase> Run(string state, Func<World, string> license)
        {
            var world = new World();
            world.Server.On(Entitlements, 200, $"[{{\"sku\":\"{world.Product.Sku}\",\"state\":\"{state}\"}}]");
            world.Server.On(Pickup, 200, license(world));
            var access = world.Controller();
            var coordinator = Coordinator(world, access);
            await coordinator.StartWaitingAsync();
            Assert.False(access.IsPurchased);
            Assert.Empty(world.Store.Files);
            return coordinator.Phase;
        }

        Assert.Equal(PaidActivationPhase.LicenseRevoked, await Run("REVOKED", w => w.License()));
        Assert.Equal(PaidActivationPhase.InvalidLicense, await Run("ACTIVE", w => World.Broken(w.License())));
    }
}
