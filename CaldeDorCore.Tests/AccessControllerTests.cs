/*
 * Exercises DesktopAccessController through World's in-process Server and in-memory stores. It
 * covers counting and starting a trial, server refusals mapped to states, the enrollment gate,
 * activation-code redemption, the licence and decision read at construction, and recovery from a
 * revocation. Each test registers the routes it needs on world.Server before the call. A route
 * left unregistered throws HttpRequestException, which the controller meets as an unreachable
 * server.
 */
using System.Text.Json.Nodes;
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class AccessControllerTests
{
    /// <summary>
    /// Routes are paths under DesktopV2Client.ApiBase; World's product is grade 3, so the trial
    /// routes name CALDEDOR-G3.
    /// </summary>
    const string Status = "desktop/trials/CALDEDOR-G3/status", Start = "desktop/trials/CALDEDOR-G3/start", Redeem = "desktop/activation-codes/redeem";
    /// <summary>
    /// The code in its canonical form; one redeem test sends it lowercased and expects exactly this
    /// string on the wire.
    /// </summary>
    const string Code = "YZ2-ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345-6789";

    [Fact]
    public async Task A_trial_is_counted_then_started_with_a_grant_signed_for_this_request()
    {
        var world = new World();
        var access = world.Controller();
        world.Server.On(Status, 200, "{\"remaining\":2}");
        // The grant echoes device_id, client_nonce and process_session_id from the request body,
        // so it is signed for exactly the request the controller made.
        world.Server.Routes[Start] = body => Server.Reply(200, new JsonObject
        {
            ["grant"] = JsonNode.Parse(world.Sign(SignedArtifactVerifier.TrialDomain, "CALDEDOR-TRIAL-START-V2", new
            {
                device_id = body!["device_id"]!.GetValue<string>(), sku = "CALDEDOR-G3", grade = 3,
                client_nonce = body["client_nonce"]!.GetValue<string>(), process_session_id = body["process_session_id"]!.GetValue<string>()
            })),
            ["remaining"] = 1,
            ["server_time"] = "2026-12-13T10:00:00Z"
        }.ToJsonString());

        await access.RefreshTrialStatusAsync();
        Assert.Equal((DesktopAccessState.TrialAvailable, 2), (access.State, access.TrialRemaining));

        // The start reply's remaining of 1 replaces the count of 2 that the status call gave.
        await access.StartTrialAsync();
        Assert.Equal((DesktopAccessState.TrialStarted, 1), (access.State, access.TrialRemaining));
        Assert.True(access.CanEnter);
    }

    [Fact]
    public async Task A_refused_or_unreachable_trial_check_sets_its_own_state()
    {
        // A null code registers no route, so the call throws and the state becomes
        // ConnectionUnavailable; status is then unused.
        async Task<DesktopAccessState> Refresh(int status, string? code)
        {
            var world = new World();
            if (code is not null) world.Server.On(Status, status, Server.Error(code));
            var access = world.Controller();
            await access.RefreshTrialStatusAsync();
            return access.State;
        }

        Assert.Equal(DesktopAccessState.TrialExhausted, await Refresh(403, "TRIAL_EXHAUSTED"));
        Assert.Equal(DesktopAccessState.ProductBlocked, await Refresh(403, "PRODUCT_BLOCKED"));
        Assert.Equal(DesktopAccessState.ConnectionUnavailable, await Refresh(0, null));
    }

    [Fact]
    public async Task Without_a_local_enrollment_the_trial_needs_enrollment_and_sends_nothing()
    {
        var world = new World(enrolled: false);
        var access = world.Controller();

        await access.RefreshTrialStatusAsync();
        await Assert.ThrowsAsync<EnrollmentRequiredException>(() => access.StartTrialAsync());

        Assert.Equal(DesktopAccessState.EnrollmentRequired, access.State);
        // Sent is empty, so without an enrollment neither the status refresh nor the start reached
        // the server.
        Assert.Empty(world.Server.Sent);
    }

    [Fact]
    public async Task An_activation_code_is_redeemed_for_a_stored_licence_and_a_retry_keeps_its_request_id()
    {
        var world = new World();
        var access = world.Controller();
        var license = world.License();

        // No redeem route exists yet, so this first attempt fails as unreachable; the code goes in
        // lowercased to show that the controller normalizes it.
        await Assert.ThrowsAsync<HttpRequestException>(() => access.RedeemActivationCodeAsync(Code.ToLowerInvariant()));
        world.Server.On(Redeem, 200, license);
        await access.RedeemActivationCodeAsync(Code);

        Assert.Equal(DesktopAccessState.Purchased, access.State);
        Assert.Equal(license, world.Store.ReadLicense(world.Product).Envelope);
        // Sent[0] is the failed attempt and Sent[1] the retry; both must carry the same
        // request_id.
        var (first, retry) = (world.Server.Sent[0].Body!, world.Server.Sent[1].Body!);
        Assert.Equal(Code, retry["code"]!.GetValue<string>());
        Assert.Equal(first["request_id"]!.GetValue<string>(), retry["request_id"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_bad_activation_code_changes_nothing()
    {
        var world = new World();
        world.Server.On(Status, 200, "{\"remaining\":1}");
        world.Server.On(Redeem, 404, Server.Error("ACTIVATION_CODE_INVALID"));
        var access = world.Controller();
        await access.RefreshTrialStatusAsync();

        // A malformed code is refused before any request is made: Single shows that only the
        // status call was sent.
        await Assert.ThrowsAsync<ArgumentException>(() => access.RedeemActivationCodeAsync("YZ2-1234"));
        Assert.Single(world.Server.Sent);
        // The server's 404 surfaces as V2ApiException carrying its error code, and both state and
        // store stay unchanged.
        var refused = await Assert.ThrowsAsync<V2ApiException>(() => access.RedeemActivationCodeAsync(Code));

        Assert.Equal("ACTIVATION_CODE_INVALID", refused.Code);
        Assert.Equal(DesktopAccessState.TrialAvailable, access.State);
        Assert.Empty(world.Store.Files);
    }

    [Fact]
    public void A_stored_licence_is_read_at_start_with_its_decision()
    {
        // The files are written before the controller is built, because it reads the licence and
        // decision when constructed.
        DesktopAccessState Start(World world, string license, string? decision = null)
        {
            world.Store.WriteLicense(world.Product, license);
            if (decision is not null) world.Store.WriteDecision(world.Product, decision);
            return world.Controller().State;
        }

        var world = new World();
        Assert.Equal(DesktopAccessState.Purchased, Start(world, world.License()));
        world = new World();
        Assert.Equal(DesktopAccessState.Revoked, Start(world, world.License(), world.Decision("REVOKED", 1)));
        world = new World();
        // A licence signed for another device_id reads as InvalidLicense.
        Assert.Equal(DesktopAccessState.InvalidLicense, Start(world, world.License(p => p["device_id"] = "3c2b1a0e-9f8e-4d7c-8b6a-5f4e3d2c1b0a")));
        world = new World();
        // So does a licence whose payload sets expires_at instead of null.
        Assert.Equal(DesktopAccessState.InvalidLicense, Start(world, world.License(p => p["expires_at"] = "2027-01-01T00:00:00Z")));
        Assert.Equal(DesktopAccessState.Empty, new World().Controller().State);
    }

    [Fact]
    public async Task A_revoked_licence_is_recovered_only_by_a_newer_active_decision()
    {
        // stored is the version of the REVOKED decision on disk and fetched that of the ACTIVE
        // decision returned by sync; any InvalidDataException from the pickup is swallowed, so
        // only the resulting state is checked.
        async Task<DesktopAccessController> Recover(int stored, int fetched)
        {
            var world = new World();
            world.Store.WriteLicense(world.Product, world.License());
            world.Store.WriteDecision(world.Product, world.Decision("REVOKED", stored));
            world.Server.On("desktop/licenses/sync", 200, world.Decision("ACTIVE", fetched));
            var access = world.Controller();
            Assert.Equal(DesktopAccessState.Revoked, access.LocalLicenseState);
            try { await access.PickupLicenseAsync(); } catch (InvalidDataException) { }
            return access;
        }

        // Version 2 over a stored 1 lifts the revocation; 1 against a stored 2 is ignored and
        // Revoked stays.
        Assert.Equal(DesktopAccessState.Purchased, (await Recover(1, 2)).State);
        Assert.Equal(DesktopAccessState.Revoked, (await Recover(2, 1)).State);
    }
}
