using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.App.Realtime;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;
using AlteTor.Session;
using AlteTor.Update;

namespace AlteTor.App.Startup;

/// <summary>
/// The presenter's whole online stack, in one wiring place: the HTTP pipeline with the version gate inside it and the single-flight caller above
/// it; the gateways the pipeline serves and the session that owns the account on top of them; the update level, told when the gate finds this
/// client outdated; the boot behind <see cref="StartupFlow.RunAsync" />, the update check first and then the session's restore; and the realtime
/// channel, brought up with the session and put away with it, its update relays forwarded to <see cref="ClientUpdater.HandleUpdateScheduled" />,
/// <see cref="ClientUpdater.HandleUpdateEnforced" /> and <see cref="ClientUpdater.HandleUpdateCancelled" />.
/// </summary>
public sealed class OnlineServices : IDisposable
{
    /// <summary>
    /// Disposed first in Dispose, so the session's teardown cannot make this effect start or stop a
    /// channel that is already being put away.
    /// </summary>
    private readonly Effect _realtimeFollowsSession;

    /// <summary>
    /// Assembles the stack and wires the version gate's outdated event into the update level before returning.
    /// </summary>
    public OnlineServices(OnlineServicesOptions options)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // A required init property guarantees that the clocks were set, not that they are
        // non-null, so both are checked here as well.
        ArgumentNullException.ThrowIfNull(options.ServerClock, "options.ServerClock");
        ArgumentNullException.ThrowIfNull(options.UniverseClock, "options.UniverseClock");

        ApiOrigin = options.ApiOrigin;
        VersionGate = new ClientVersionGate(options.ClientVersion, options.Main, options.Log);

        var accessToken = new AccessTokenSlot();
        Api = new(
            new(options.ApiOrigin, VersionGate, accessToken, options.Time, options.Random)
            {
                Transport = options.Transport,
            });

        Caller = new(options.Time);
        Auth = new HttpAuthGateway(Api, Caller, options.Time);
        TwoFactor = new HttpTwoFactorGateway(Api, Caller);
        Account = new HttpAccountGateway(Api, Caller);
        Session = new(Auth, options.Vault, options.Reactor, options.Main, options.Time, options.Log);
        // From here on, the pipeline's token requests go to the session.
        accessToken.Source = Session;

        // The file check is built over Api.Anonymous and shares the same Caller as the gateways.
        Updates = new(options.Updater(Api.Anonymous, Caller), options.ClientVersion, options.Reactor, options.Main, options.Time, options.Log, options.Random);
        // Subscribed before Startup is built, so an outdated refusal seen during the boot's own
        // update check already reaches the update level.
        VersionGate.Outdated += refusal => Updates.HandleClientOutdated(refusal.RequiredVersion);
        Startup = new(new UpdateOnStartup(Updates, options.Main), Session, options.Reactor, options.Main, options.Time, options.Log);

        Realtime = new(new(
            new RealtimeConnector(
                new SocketIoClient(options.WebSocketTransport ?? new ClientWebSocketTransport(), options.Main, options.Time),
                options.Main,
                options.Time,
                options.Log,
                options.Random),
            options.ApiOrigin,
            Session,
            VersionGate,
            options.ServerClock,
            options.UniverseClock,
            options.Reactor));
        // The relays are attached before the effect below, which is what starts the channel, so no
        // update notice arrives unhandled.
        Realtime.UpdateScheduled += scheduled => Updates.HandleUpdateScheduled(scheduled.Version, scheduled.EnforceAt, scheduled.ServerTime);
        Realtime.UpdateEnforced += enforced => Updates.HandleUpdateEnforced(enforced.Version);
        Realtime.UpdateCancelled += cancelled => Updates.HandleUpdateCancelled(cancelled.Version);
        _realtimeFollowsSession = options.Reactor.Effect(() =>
        {
            // Reading IsSignedIn.Value inside the effect is what ties the channel to the sign-in
            // state: signing in starts it, and signing out stops it.
            if (Session.IsSignedIn.Value)
                Realtime.Start();
            else
                Realtime.Stop();
        });
    }

    /// <summary>The public API's origin.</summary>
    public Uri ApiOrigin { get; }

    /// <summary>The gate that checks this client's version against the server's answers.</summary>
    public ClientVersionGate VersionGate { get; }

    /// <summary>The HTTP pipeline.</summary>
    public ApiPipeline Api { get; }

    /// <summary>The single-flight caller above the pipeline.</summary>
    public ApiCaller Caller { get; }

    /// <summary>The auth gateway the session drives.</summary>
    public IAuthGateway Auth { get; }

    /// <summary>The two-factor gateway, over the same pipeline and caller as the auth gateway.</summary>
    public ITwoFactorGateway TwoFactor { get; }

    /// <summary>The own-account gateway, over the same pipeline and caller as the auth gateway.</summary>
    public IAccountGateway Account { get; }

    /// <summary>The session that owns the account.</summary>
    public ClientSession Session { get; }

    /// <summary>The client's update level — and the one that can block the start.</summary>
    public ClientUpdater Updates { get; }

    /// <summary>The boot the session was resolved for, its single run, and the retry and buttons behind it.</summary>
    public StartupFlow Startup { get; }

    /// <summary>The realtime channel, up with the session and down with it.</summary>
    public RealtimeChannel Realtime { get; }

    /// <summary>Puts the stack away: the channel, the boot and the update level first, then the session, then the pipeline.</summary>
    public void Dispose()
    {
        // The effect goes first, so that the later disposals cannot start or stop the channel
        // again.
        _realtimeFollowsSession.Dispose();
        Realtime.Dispose();
        Startup.Dispose();
        Updates.Dispose();
        Session.Dispose();
        // The pipeline goes last, because the session and the update level above it send through
        // it.
        Api.Dispose();
    }

    /// <summary>Runs the update level's startup check on the main thread and maps its answer onto the boot's result.</summary>
    private sealed class UpdateOnStartup(ClientUpdater updates, IMainThread main) : IStartupUpdateCheck
    {
        /// <summary>
        /// The check's true answer means Blocked and false means Continue. The hop runs the update
        /// level's check on the main thread.
        /// </summary>
        public async Task<StartupUpdateCheckResult> CheckOnStartupAsync()
            => await main.RunOnMainAsync(updates.CheckOnStartupAsync) ? StartupUpdateCheckResult.Blocked : StartupUpdateCheckResult.Continue;
    }

    /// <summary>
    /// Breaks the HTTP stack's dependency loop: the pipeline is built before the session that owns the account exists, and needs an access token
    /// resolver later — this holds the seam until the session is there to be the resolver, and answers none until then.
    /// </summary>
    private sealed class AccessTokenSlot : IAccessTokenSource
    {
        public IAccessTokenSource? Source { get; set; }

        /// <summary>
        /// Until Source is set, this answers null, and the request goes without a token.
        /// </summary>
        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
            => Source is { } source
                ? source.GetValidAccessTokenAsync(forceRefresh, cancellationToken)
                : Task.FromResult<string?>(null);
    }
}
