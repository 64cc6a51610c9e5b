/*
 * Tests device pairing through DesktopProvisioningClient. Beginning a pairing stores its id, and
 * pickup polls until the browser side enrolls the device. The verified enrollment and credential
 * then serve the access controller. An enrollment issued for another device is refused and leaves
 * the pairing pending.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class PairingTests
{
    /// <summary>
    /// A stub proof key with a fixed public key and a 64-byte zero signature, which the in-process
    /// server never checks.
    /// </summary>
    sealed class ProofKey(byte[] publicKey) : IDeviceProofKey
    {
        public byte[] ExportPublicKey() => publicKey;
        public byte[] SignChallenge(string challengeId, string nonce, IDeviceIdentity identity) => new byte[64];
        public void Dispose() { }
    }

    const string PairingId = "2b1a0f9e-8d7c-4b6a-9f5e-4d3c2b1a0f9e";
    /// <summary>
    /// Fresh random 32-byte Base64Url strings for nonces, secrets and credentials.
    /// </summary>
    static string Secret() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    static (World, DesktopProvisioningClient, MemoryPairingStore) Pairing()
    {
        // An unenrolled world, so the only enrollment is the one the pairing delivers; the
        // challenge and pairing routes answer from the start.
        var world = new World(enrolled: false);
        var pending = new MemoryPairingStore();
        var client = new DesktopProvisioningClient(new HttpClient(world.Server), world.Device, () => new ProofKey(world.DeviceKey), world.EnrollmentProvider, pending);
        world.Server.On("devices/challenges", 200, new JsonObject { ["challenge_id"] = "6f5e4d3c-2b1a-4f9e-8d7c-6b5a4f3e2d1c", ["nonce"] = Secret(), ["expires_at"] = "2026-12-13T10:05:00Z" }.ToJsonString());
        world.Server.On("device-pairings", 200, new JsonObject { ["pairing_id"] = PairingId, ["pairing_secret"] = Secret(), ["username"] = world.Device.Username, ["expires_at"] = "2026-12-13T10:05:00Z" }.ToJsonString());
        return (world, client, pending);
    }

    static string Enrolled(World world, string enrollment, string credential) => new JsonObject
    {
        ["status"] = "ENROLLED", ["device_id"] = World.DeviceId, ["customer_id"] = "9e8d7c6b-5a4f-4e3d-8c2b-1a0f9e8d7c6b",
        ["username"] = world.Device.Username, ["enrollment"] = JsonNode.Parse(enrollment), ["credential"] = credential
    }.ToJsonString();

    [Fact]
    public async Task Pairing_begins_waits_for_the_browser_then_enrolls_the_device_for_the_licensing_client()
    {
        var (world, pairing, pending) = Pairing();
        // The pairing client serves as both the credential provider and the provisioning for the
        // controller.
        var access = world.Controller(pairing, pairing);
        var credential = Secret();

        var pair = await pairing.BeginAsync(CancellationToken.None);
        // BeginAsync returns the server's pairing id and username and records the id in the
        // pending store.
        Assert.Equal((PairingId, world.Device.Username, PairingId), (pair.Id, pair.Username, pending.Id));

        world.Server.On($"device-pairings/{PairingId}/pickup", 200, "{\"status\":\"PENDING\"}");
        // A PENDING pickup returns false and keeps the pending id for the next try.
        Assert.False(await pairing.CompleteAsync(CancellationToken.None));
        Assert.Equal(PairingId, pending.Id);

        world.Server.On($"device-pairings/{PairingId}/pickup", 200, Enrolled(world, world.Enrollment(), credential));
        // ENROLLED returns true, clears the pending id and writes an enrollment that the provider
        // verifies for World.DeviceId.
        Assert.True(await pairing.CompleteAsync(CancellationToken.None));
        Assert.Null(pending.Id);
        Assert.Equal(World.DeviceId, world.EnrollmentProvider.ReadVerifiedIdentity()?.DeviceId);

        await access.ReloadProvisionedIdentityAsync();
        world.Server.On("desktop/trials/CALDEDOR-G3/status", 200, "{\"remaining\":2}");
        await access.RefreshTrialStatusAsync();
        Assert.Equal(DesktopAccessState.TrialAvailable, access.State);
        // After the reload, the trial call carries the pickup's credential as its Authorization
        // parameter.
        Assert.Equal(credential, world.Server.Sent[^1].Credential);
    }

    [Fact]
    public async Task An_enrollment_for_another_device_is_refused()
    {
        var (world, pairing, pending) = Pairing();
        await pairing.BeginAsync(CancellationToken.None);
        // The enrollment is correctly signed but names another device_id.
        world.Server.On($"device-pairings/{PairingId}/pickup", 200, Enrolled(world, world.Enrollment("3c2b1a0e-9f8e-4d7c-8b6a-5f4e3d2c1b0a"), Secret()));

        await Assert.ThrowsAsync<InvalidDataException>(() => pairing.CompleteAsync(CancellationToken.None));

        // Nothing is written, and the pairing stays pending.
        Assert.Null(world.Enrollments.Envelope);
        Assert.Equal(PairingId, pending.Id);
    }
}
