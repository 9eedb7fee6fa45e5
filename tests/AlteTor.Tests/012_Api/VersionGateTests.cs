/*
 * Tests the client's version gate against the stub server. When the server requires a newer
 * client, it answers 426 with CLIENT_OUTDATED, the call throws ApiRequestException, and the gate
 * raises Outdated with the required and latest versions. A client at the required version gets
 * through, and a server that is gone gives NETWORK_ERROR with no status and no Outdated event.
 */
using AlteTor.Api;
using AlteTor.Stubs.GameServer;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class VersionGateTests
{
    [Fact]
    public async Task A_426_answer_reaches_the_gate_as_update_required()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        // A required version above the client's own makes the server refuse the call.
        server.State.RequiredClientVersion = "0.6.0";
        server.State.LatestClientVersion = "0.7.0";
        ClientOutdated? heard = null;
        app.Online.VersionGate.Outdated += refusal => heard = refusal;

        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => app.Online.Auth.GetTermsAsync(CancellationToken.None));
        Assert.Equal("CLIENT_OUTDATED", refused.Error.Code);
        Assert.Equal(426, refused.Status);
        // The event may arrive after the call has thrown, so the test waits for it.
        await app.Until(() => heard is not null);
        Assert.Equal(new ClientOutdated("0.6.0", "0.7.0"), heard);
    }

    [Fact]
    public async Task A_client_at_the_required_version_passes_and_no_answer_is_a_network_error()
    {
        // This is not in a using because the test disposes the server itself to make it
        // unreachable.
        var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        server.State.RequiredClientVersion = OnlineApp.Version;
        await app.Online.Auth.GetTermsAsync(CancellationToken.None);
        var outdated = false;
        app.Online.VersionGate.Outdated += _ => outdated = true;

        server.Dispose();
        var unreachable = await Assert.ThrowsAsync<ApiRequestException>(() => app.Online.Auth.GetTermsAsync(CancellationToken.None));
        Assert.Equal("NETWORK_ERROR", unreachable.Error.Code);
        Assert.Null(unreachable.Status);
        // Runs any queued main-thread work, so an Outdated event would have fired before the check
        // if one had been posted.
        app.Main.RunPending();
        Assert.False(outdated);
    }
}
