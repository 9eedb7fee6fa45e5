using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;
using AlteTor.Session.Vaults;
using AlteTor.Stubs.GameServer;
using Tmds.DBus.Protocol;

namespace AlteTor.Tests.Session;

/// <summary>The session as the game's host builds it, against the stand-in on loopback.</summary>
public sealed class SessionTests : IDisposable
{
    private const string Email = "pilot@example.com";
    private readonly string _userData = Directory.CreateTempSubdirectory("altetor-session-").FullName;
    private readonly ClientLog _log = new(TimeProvider.System, []);
    private readonly ManualMainThread _main = new();
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");

    private string TokenFile => Path.Combine(_userData, TokenVaults.FileName);

    [Fact]
    public void A_sign_in_on_Linux_without_a_session_bus_is_remembered_until_sign_out()
    {
        Assert.Null(DBusAddress.Session);
        SignUp();
        // No keyring answers, so the file only this user may read holds it.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(TokenFile));

        using (var next = Start())
        {
            Assert.Equal(RestoreOutcome.Restored, Run(next.Session.RestoreAsync));
            Assert.Equal(Email, next.Session.Account.Value?.Email);
            Run(next.Session.LogoutAsync);
        }
        Assert.False(File.Exists(TokenFile));
        using var after = Start();
        Assert.Equal(RestoreOutcome.SignedOut, Run(after.Session.RestoreAsync));
    }

    [Fact]
    public void A_spent_refresh_token_presented_again_ends_the_session_for_security()
    {
        SignUp();
        var spent = File.ReadAllText(TokenFile);
        using (var next = Start())
            Assert.Equal(RestoreOutcome.Restored, Run(next.Session.RestoreAsync));
        Assert.NotEqual(spent, File.ReadAllText(TokenFile));

        File.WriteAllText(TokenFile, spent);
        using var replayed = Start();
        SessionEnd? ended = null;
        replayed.Session.Ended += end => ended = end;
        Assert.Equal(RestoreOutcome.SignedOut, Run(replayed.Session.RestoreAsync));
        Assert.Equal(SessionEndReason.EndedForSecurity, ended?.Reason);
    }

    [Fact]
    public async Task A_keyring_that_cannot_be_reached_leaves_the_session_to_the_file()
    {
        // Built as TokenVaults builds it on Linux, with a bus address nothing listens on.
        var vault = new LinuxTokenVault(
            new SecretServiceClient("unix:path=" + Path.Combine(_userData, "no-bus"),
                new Dictionary<string, string> { ["application"] = "AlteTor.Tests" }, "AlteTor", TimeProvider.System),
            new FileTokenVault(TokenFile, null, _log),
            _log);

        await vault.WriteAsync("refresh-1", default);
        Assert.Equal("refresh-1", await vault.ReadAsync(default));
        await vault.ClearAsync(default);
        Assert.False(File.Exists(TokenFile));
    }

    /// <summary>A first start that signs up and verifies, then exits.</summary>
    private void SignUp()
    {
        using var first = Start();
        var terms = Run(() => first.Auth.GetTermsAsync(default));
        Run(() => first.Session.RegisterAsync(new Registration(Email, "a long enough password", "en", terms.Documents, null), default));
        Run(() => first.Session.VerifyEmailAsync(_server.State.LastCode(Email, "verification")!, default));
        Assert.True(first.Session.IsSignedIn.Value);
    }

    /// <summary>One start of the game, wired as OnlineServices wires it, with AppHost's vault.</summary>
    private Client Start()
    {
        var time = TimeProvider.System;
        var tokens = new TokenSlot();
        var api = new ApiPipeline(new ApiPipelineOptions(
            _server.Url, new ClientVersionGate("0.5.4", _main, _log), tokens, time, Random.Shared.NextDouble));
        var auth = new HttpAuthGateway(api, new ApiCaller(time), time);
        var vault = TokenVaults.ForThisSystem(_userData, "AlteTor.Tests", "AlteTor", _log, time);
        var session = new ClientSession(auth, vault, new Reactor(_ => { }), _main, time, _log);
        tokens.Source = session;
        return new Client(api, auth, session);
    }

    /// <summary>Runs work begun on this thread, which stands for the main thread, pumping it until done.</summary>
    private T Run<T>(Func<Task<T>> work)
    {
        var task = work();
        while (!task.IsCompleted)
        {
            _main.RunPending();
            Thread.Sleep(1);
        }
        _main.RunPending();
        return task.GetAwaiter().GetResult();
    }

    private void Run(Func<Task> work) => Run(async () =>
    {
        await work();
        return true;
    });

    public void Dispose()
    {
        _server.Dispose();
        _log.Dispose();
        Directory.Delete(_userData, recursive: true);
    }

    private sealed record Client(ApiPipeline Api, IAuthGateway Auth, ClientSession Session) : IDisposable
    {
        public void Dispose()
        {
            // The session waits for its queued vault writes, as at exit.
            Session.Dispose();
            Api.Dispose();
        }
    }

    private sealed class TokenSlot : IAccessTokenSource
    {
        public IAccessTokenSource? Source { get; set; }

        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
            Source?.GetValidAccessTokenAsync(forceRefresh, cancellationToken) ?? Task.FromResult<string?>(null);
    }
}
