/*
 * Runs the licensing client against World's fake server and checks three refusals: a redirect, an
 * oversized body, and an entitlement list containing a PAUSED state.
 */
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class TransportTests
{
    const string Entitlements = "desktop/entitlements";

    [Fact]
    public async Task The_licensing_client_refuses_redirects_oversized_bodies_and_unknown_entitlement_states()
    {
        var world = new World();
        var client = world.Client();

        // The route answers 302 with a Location on another host, and the client must raise
        // V2ApiException with code REDIRECT_REJECTED.
        world.Server.Routes[Entitlements] = _ => { var redirect = Server.Reply(302, "{}"); redirect.Headers.Location = new Uri("https://elsewhere.example/"); return redirect; };
        Assert.Equal("REDIRECT_REJECTED", (await Assert.ThrowsAsync<V2ApiException>(() => client.GetEntitlementsAsync(CancellationToken.None))).Code);

        // The body is a JSON array holding one string of 33 × 1024 = 33,792 characters.
        world.Server.On(Entitlements, 200, "[\"" + new string('a', 33 * 1024) + "\"]");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetEntitlementsAsync(CancellationToken.None));

        // The first entry is ACTIVE, but the whole read is still refused.
        world.Server.On(Entitlements, 200, "[{\"sku\":\"CALDEDOR-G3\",\"state\":\"ACTIVE\"},{\"sku\":\"CALDEDOR-G4\",\"state\":\"PAUSED\"}]");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetEntitlementsAsync(CancellationToken.None));
    }
}
