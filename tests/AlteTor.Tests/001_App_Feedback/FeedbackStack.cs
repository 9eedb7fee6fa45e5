using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Api.Feedback;
using AlteTor.App;
using AlteTor.App.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;
using AlteTor.Stubs.GameServer;
using Account = AlteTor.Api.Auth.Account;

namespace AlteTor.Tests.AppFeedback;

/// <summary>
/// The stand-in backend on a loopback port and the client over it as the game's host composes it: the HTTP
/// pipeline and caller, the account and connection states the session and the realtime channel keep, and the
/// feedback service as GameFeedback builds it. The main thread runs when the test pumps it, and the reactor
/// settles after each of its actions, as a frame would. The network under the pipeline can be cut.
/// </summary>
internal sealed class FeedbackStack : IDisposable
{
    /// <summary>A 2x3 PNG's signature and header chunk: all the stand-in reads of a picture.</summary>
    public static readonly byte[] Png =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3, 8, 6, 0, 0, 0];

    public FeedbackStack()
    {
        Server = GameServerApp.Start("http://127.0.0.1:0");
        Main = new FrameMain(Reactor);
        Log = new ClientLog(TimeProvider.System, []);
        Api = new ApiPipeline(new(Server.Url, new ClientVersionGate("1.0.0", Main, Log), Tokens, TimeProvider.System,
            Random.Shared.NextDouble) { Transport = Network });
        Account = Reactor.State<Account?>(null);
        Connection = Reactor.State(RealtimeStatus.Disconnected);
    }

    public GameServerApp Server { get; }
    public Reactor Reactor { get; } = new(error => throw error);
    public FrameMain Main { get; }
    public ClientLog Log { get; }
    public Network Network { get; } = new();
    public TokenHolder Tokens { get; } = new();
    public ApiPipeline Api { get; }
    public ApiCaller Caller { get; } = new(TimeProvider.System);
    public State<Account?> Account { get; }
    public State<RealtimeStatus> Connection { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("altetor-feedback-").FullName;

    /// <summary>The service as GameFeedback builds it, over the given store.</summary>
    public FeedbackService Service(IFeedbackStore store) => new(new FeedbackServiceOptions(
        new HttpFeedbackGateway(Api, Caller), store, new PngEncoder(), work => Task.Run(work),
        Account, Connection, Reactor, Main, TimeProvider.System, Log));

    /// <summary>A fresh account, signed up, verified from the mailed code and signed in.</summary>
    public async Task SignUpAsync(string email)
    {
        var auth = new HttpAuthGateway(Api, Caller, TimeProvider.System);
        var terms = await auth.GetTermsAsync(CancellationToken.None);
        await auth.RegisterAsync(new Registration(email, "correct horse battery", "en", terms.Documents, null), CancellationToken.None);
        var session = await auth.VerifyEmailAsync(email, Server.State.LastCode(email, "verification")!, CancellationToken.None);
        Tokens.Access = session.Tokens.AccessToken;
        Account.Value = session.Account;
    }

    /// <summary>Runs the main thread until the condition holds; the deadline only ends a test that would hang.</summary>
    public async Task Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        Reactor.Flush();
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            if (Main.RunPending() == 0)
                await Task.Delay(5);
        }
    }

    public async Task<T> Run<T>(Task<T> task)
    {
        await Pump(() => task.IsCompleted);
        return await task;
    }

    public async Task Run(Task task)
    {
        await Pump(() => task.IsCompleted);
        await task;
    }

    /// <summary>What the window's scene hands the form: a picture, and facts and log lines with private data in them.</summary>
    public static IFeedbackScene Scene(string logLine) => new WindowScene(logLine);

    public static FeedbackFacts Facts(string locale = "en") => new(
        new GameFacts("1.0.0", "beta", "65ea728", "2026-10-26T07:29:30Z", null, locale, 42.5),
        new SystemFacts("Linux", "6.8", null, null, "x86_64", "en_GB", "English (UK)", "en"),
        new HardwareFacts("Ryzen 5", 12, 32000, 20000, "Radeon", "AMD", "discrete", null, 512, "forward_plus", "Vulkan 1.3"),
        new ScreenFacts([new MonitorFacts(2560, 1440, 144, 1.25, 120, true)], [new WindowFacts("main", 0, 1280, 800, "windowed", true)]),
        new SettingsFacts(1, 1.25, "standard", "high", 1, true, 0, false, false, "default"),
        new PerformanceFacts(60, 3600, 16.6, 18, 25, 40, 2, 1, 12, 3, [new ViewportTime("main", 4.2)], 900, 300, 1200, "full"),
        new NetworkFacts("connected", true, 35, 0));

    public void Dispose()
    {
        Api.Dispose();
        Network.Dispose();
        Log.Dispose();
        Server.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class WindowScene(string logLine) : IFeedbackScene
    {
        public Task<CapturedShot?> CaptureAsync() => Task.Run<CapturedShot?>(() => new CapturedShot(new PixelSize(2, 3), Png));

        public Task<FeedbackSnapshot> SnapshotAsync() => Task.Run(() => FeedbackSnapshot.Take(
            Facts(),
            new FeedbackPlace([], [], null, ClocksPlace.Of(null, false, null, DateTimeOffset.UtcNow), ["shell.reportFeedback"]),
            [logLine], []));
    }

    /// <summary>What GodotShotEncoder hands on for an unedited capture that fits: the PNG itself.</summary>
    private sealed class PngEncoder : IShotEncoder
    {
        public Task<FeedbackImageUpload> EncodeAsync(byte[] png, PixelSize size, ShotEdits edits) =>
            Task.FromResult(new FeedbackImageUpload(png, FeedbackImageFormat.Png));
    }
}

/// <summary>The game's main thread: what is posted runs at the pump, and the reactor settles after each action.</summary>
internal sealed class FrameMain(Reactor reactor) : IMainThread
{
    private readonly ManualMainThread _queue = new();

    public void Post(Action action) => _queue.Post(() =>
    {
        action();
        reactor.Flush();
    });

    public int RunPending() => _queue.RunPending();
}

/// <summary>The machine's network: while it is down no request leaves it, and a status set here answers every request.</summary>
internal sealed class Network() : DelegatingHandler(new SocketsHttpHandler())
{
    public bool Down { get; set; }
    public int? Answer { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        Down ? throw new HttpRequestException("The network is down.")
        : Answer is { } status ? Task.FromResult(new HttpResponseMessage((System.Net.HttpStatusCode)status) { Content = new StringContent("{}") })
        : base.SendAsync(request, cancellationToken);
}

/// <summary>The access token the session would hand out.</summary>
internal sealed class TokenHolder : IAccessTokenSource
{
    public string? Access { get; set; }

    public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) => Task.FromResult(Access);
}
