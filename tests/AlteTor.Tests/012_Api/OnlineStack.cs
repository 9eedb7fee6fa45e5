using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.Api;

/// <summary>
/// The stand-in backend on a free loopback port, and the client's HTTP stack over it as the game composes
/// it: the version gate, the pipeline, the caller and the gateways built on them. The tokens are held the way
/// the session hands them to the pipeline.
/// </summary>
internal sealed class OnlineStack : IDisposable
{
    public const string Password = "correct horse battery";

    public OnlineStack(string clientVersion = "1.0.0")
    {
        Server = GameServerApp.Start("http://127.0.0.1:0");
        Log = new ClientLog(TimeProvider.System, []);
        Gate = new ClientVersionGate(clientVersion, Main, Log);
        Api = new ApiPipeline(new(Server.Url, Gate, Tokens, TimeProvider.System, Random.Shared.NextDouble));
        Caller = new ApiCaller(TimeProvider.System);
        Auth = new HttpAuthGateway(Api, Caller, TimeProvider.System);
        TwoFactor = new HttpTwoFactorGateway(Api, Caller);
        Account = new HttpAccountGateway(Api, Caller);
    }

    public GameServerApp Server { get; }
    public ManualMainThread Main { get; } = new();
    public ClientLog Log { get; }
    public ClientVersionGate Gate { get; }
    public TokenHolder Tokens { get; } = new();
    public ApiPipeline Api { get; }
    public ApiCaller Caller { get; }
    public HttpAuthGateway Auth { get; }
    public HttpTwoFactorGateway TwoFactor { get; }
    public HttpAccountGateway Account { get; }

    /// <summary>A fresh account, signed up, verified from the mailed code and signed in.</summary>
    public async Task<AuthSession> SignedUpAsync(string email)
    {
        var terms = await Auth.GetTermsAsync(CancellationToken.None);
        await Auth.RegisterAsync(new Registration(email, Password, "en", terms.Documents, null), CancellationToken.None);
        var session = await Auth.VerifyEmailAsync(email, Server.State.LastCode(email, "verification")!, CancellationToken.None);
        Tokens.Access = session.Tokens.AccessToken;
        return session;
    }

    public void Dispose()
    {
        Api.Dispose();
        Log.Dispose();
        Server.Dispose();
    }

    /// <summary>The access token the session would hand out; asked for a fresh one, it has none unless given one.</summary>
    internal sealed class TokenHolder : IAccessTokenSource
    {
        public string? Access { get; set; }
        public string? Fresh { get; set; }
        public int ForcedRefreshes { get; private set; }

        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
        {
            if (forceRefresh)
            {
                ForcedRefreshes++;
                Access = Fresh;
            }
            return Task.FromResult(Access);
        }
    }
}
