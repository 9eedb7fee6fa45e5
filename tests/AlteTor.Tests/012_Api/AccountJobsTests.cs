using AlteTor.Stubs.GameServer;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class AccountJobsTests
{
    [Fact]
    public async Task A_refused_access_token_is_renewed_once_and_the_call_sent_again()
    {
        var serverTime = new TestClock();
        using var server = GameServerApp.Start("http://127.0.0.1:0", serverTime);
        using var app = new OnlineApp(server);
        await app.SignUpAsync("ed@example.org");
        // The server's clock is past the access token's life; the client's has not moved, so it sends the token it holds.
        serverTime.Advance(TimeSpan.FromHours(1));

        Assert.Equal("ed@example.org", (await app.Run(app.Online.Auth.GetAccountAsync(CancellationToken.None))).Email);
    }
}
