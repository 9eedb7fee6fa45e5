using System.Diagnostics;
using AlteTor.Core.Logging;
using AlteTor.Session;
using AlteTor.Session.Vaults;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.Session;

/// <summary>The session in the online client as the game's host composes it, with its vault, against the stand-in on loopback.</summary>
public sealed class SessionTests : IDisposable
{
    private const string Email = "pilot@example.com";
    private readonly string _userData = Directory.CreateTempSubdirectory("altetor-session-").FullName;
    private readonly ClientLog _log = new(TimeProvider.System, []);
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");

    // The keyring is sought on the session bus the environment names, read once per process: here one nothing listens on,
    // whatever bus this machine runs.
    static SessionTests() => Environment.SetEnvironmentVariable(
        "DBUS_SESSION_BUS_ADDRESS", "unix:path=" + Path.Combine(Path.GetTempPath(), $"altetor-no-bus-{Guid.NewGuid():N}"));

    private string TokenFile => Path.Combine(_userData, TokenVaults.FileName);

    [Fact]
    public async Task A_sign_in_on_Linux_with_no_keyring_answering_is_remembered_in_a_private_file_until_sign_out()
    {
        using (var first = Start())
            await first.SignUpAsync(Email);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(TokenFile));

        using (var next = Start())
        {
            Assert.Equal(RestoreOutcome.Restored, await next.Run(next.Online.Session.RestoreAsync()));
            Assert.Equal(Email, next.Online.Session.Account.Value?.Email);
            await next.Run(next.Online.Session.LogoutAsync());
        }
        Assert.False(File.Exists(TokenFile));
        using var after = Start();
        Assert.Equal(RestoreOutcome.SignedOut, await after.Run(after.Online.Session.RestoreAsync()));
    }

    [Fact]
    public async Task A_spent_refresh_token_presented_again_ends_the_session_for_security()
    {
        using (var first = Start())
            await first.SignUpAsync(Email);
        var spent = File.ReadAllText(TokenFile);
        using (var next = Start())
            Assert.Equal(RestoreOutcome.Restored, await next.Run(next.Online.Session.RestoreAsync()));
        Assert.NotEqual(spent, File.ReadAllText(TokenFile));

        File.WriteAllText(TokenFile, spent);
        using var replayed = Start();
        SessionEnd? ended = null;
        replayed.Online.Session.Ended += end => ended = end;
        Assert.Equal(RestoreOutcome.SignedOut, await replayed.Run(replayed.Online.Session.RestoreAsync()));
        Assert.Equal(SessionEndReason.EndedForSecurity, ended?.Reason);
    }

    [Fact]
    public void A_store_that_outlives_its_deadline_is_not_overtaken_by_the_next_one()
    {
        var time = new TestClock();
        var vault = new SlowVault();
        var queue = new VaultQueue(vault, time, _log);
        queue.Write("older");
        time.Advance(VaultQueue.Limit);
        queue.Write("newer");
        // The older store still runs, so the newer one waits its turn.
        Assert.False(queue.WaitUntilIdle(TimeSpan.FromMilliseconds(200)));
        vault.FirstStore.SetResult();
        Assert.True(queue.WaitUntilIdle(TimeSpan.FromSeconds(30)));
        Assert.Equal("newer", vault.Stored);
    }

    [Fact]
    public async Task A_session_bus_with_no_keyring_on_it_is_left_with_no_connection_open()
    {
        using var bus = Process.Start(new ProcessStartInfo("dbus-daemon", ["--session", "--nofork", "--print-address=1"]) { RedirectStandardOutput = true })!;
        try
        {
            var address = (await bus.StandardOutput.ReadLineAsync())!;
            var keyring = new SecretServiceClient(address, new Dictionary<string, string> { ["test"] = "bus" }, "AlteTor", TimeProvider.System);
            for (var read = 0; read < 3; read++)
                await Assert.ThrowsAsync<SecretServiceUnavailableException>(() => keyring.ReadAsync(default));

            // The bus lists each connection still open by its unique name, the asking one included.
            using var names = Process.Start(new ProcessStartInfo("dbus-send",
                [$"--bus={address}", "--print-reply", "--dest=org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus.ListNames"])
                { RedirectStandardOutput = true })!;
            Assert.Single((await names.StandardOutput.ReadToEndAsync()).Split('\n'), line => line.Contains("\":1."));
        }
        finally
        {
            bus.Kill();
        }
    }

    /// <summary>One start of the game with AppHost's vault for this system.</summary>
    private OnlineApp Start() => new(_server, TokenVaults.ForThisSystem(_userData, "AlteTor.Tests", "AlteTor", _log, TimeProvider.System));

    /// <summary>A vault whose first store ignores its deadline and ends only when the test lets it.</summary>
    private sealed class SlowVault : ITokenVault
    {
        private int _stores;

        public TaskCompletionSource FirstStore { get; } = new();

        public string? Stored { get; private set; }

        public Task<string?> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(Stored);

        public async Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
        {
            if (Interlocked.Increment(ref _stores) == 1) await FirstStore.Task;
            Stored = refreshToken;
        }

        public Task ClearAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public void Dispose()
    {
        _server.Dispose();
        _log.Dispose();
        Directory.Delete(_userData, recursive: true);
    }
}
