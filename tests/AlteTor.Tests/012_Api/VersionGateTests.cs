using AlteTor.Api;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class VersionGateTests
{
    [Fact]
    public async Task A_426_answer_reaches_the_gate_as_update_required()
    {
        using var online = new OnlineStack(clientVersion: "1.0.0");
        online.Server.State.RequiredClientVersion = "1.2.0";
        online.Server.State.LatestClientVersion = "1.3.0";
        ClientOutdated? heard = null;
        online.Gate.Outdated += refusal => heard = refusal;

        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => online.Auth.GetTermsAsync(CancellationToken.None));
        Assert.Equal("CLIENT_OUTDATED", refused.Error.Code);
        Assert.Equal(426, refused.Status);
        online.Main.RunPending();
        Assert.Equal(new ClientOutdated("1.2.0", "1.3.0"), heard);
    }

    [Fact]
    public async Task A_client_at_the_required_version_passes_and_no_answer_is_a_network_error()
    {
        using var online = new OnlineStack(clientVersion: "1.2.0");
        online.Server.State.RequiredClientVersion = "1.2.0";
        await online.Auth.GetTermsAsync(CancellationToken.None);

        online.Server.Dispose();
        var unreachable = await Assert.ThrowsAsync<ApiRequestException>(() => online.Auth.GetTermsAsync(CancellationToken.None));
        Assert.Equal("NETWORK_ERROR", unreachable.Error.Code);
        Assert.Null(unreachable.Status);
        Assert.Equal(0, online.Main.Pending);
    }
}
