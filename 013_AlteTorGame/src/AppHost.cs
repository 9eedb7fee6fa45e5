using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.Api.Clock;
using AlteTor.Api.Companies;
using AlteTor.Api.GameData;
using AlteTor.Api.Planner;
using AlteTor.Api.Premium;
using AlteTor.Api.Reports;
using AlteTor.Api.Site;
using AlteTor.Api.Transparency;
using AlteTor.Api.Updates;
using AlteTor.App;
using AlteTor.App.Accounts;
using AlteTor.App.Admin;
using AlteTor.App.CommandPalette;
using AlteTor.App.Companies;
using AlteTor.App.Diagnostics;
using AlteTor.App.Entry;
using AlteTor.App.GameData;
using AlteTor.App.Harness;
using AlteTor.App.Layouts;
using AlteTor.App.Notifications;
using AlteTor.App.Planner;
using AlteTor.App.Premium;
using AlteTor.App.Realtime;
using AlteTor.App.Roadmap;
using AlteTor.App.Selection;
using AlteTor.App.Shell;
using AlteTor.App.Startup;
using AlteTor.App.Theming;
using AlteTor.App.Transparency;
using AlteTor.App.Updates;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Game.Dev;
using AlteTor.Game.Dev.Probes;
using AlteTor.Game.Feedback;
using AlteTor.Game.Identity;
using AlteTor.Game.Input;
using AlteTor.Game.Shell;
using AlteTor.Game.Shell.Admin;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Session;
using AlteTor.Session.Instance;
using AlteTor.Session.Vaults;
using AlteTor.Stage;
using AlteTor.UpdateKit;
using AlteTor.Update;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game;

/// <summary>Everything the client owns for the length of a run. Create it in the scene and the rest follows.</summary>
public partial class AppHost : Node
{
    /// <summary>
    /// Of resolves the host by this absolute path, so the node must be a direct child of the root
    /// named AppHost.
    /// </summary>
    private static readonly NodePath SelfPath = "/root/AppHost";
    /// <summary>
    /// Caps the main-thread queue drain per frame. At 60 frames a second a frame is about 16.7 ms,
    /// so the drain may take about an eighth of it.
    /// </summary>
    private static readonly TimeSpan MainThreadBudget = TimeSpan.FromMilliseconds(2);
    private static readonly TimeSpan FeedbackFlushLimit = TimeSpan.FromSeconds(2);

    /// <summary>The host, reached from any node in the tree.</summary>
    public static AppHost Of(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.GetNode<AppHost>(SelfPath);
    }

    private SettingsStore? _settingsStore;
    private WorkspaceStore? _workspaceStore;
    private LayoutAutosave? _autosave;
    private Effect? _followAccount;
    private StartupMark _enterTree;
    private InstanceLock? _instanceLock;
    private NotificationSources? _notificationSources;
    private IDisposable? _notificationsHeard;
    private InstanceChannel? _instanceChannel;

    /// <summary>The client's log.</summary>
    public ClientLog Log { get; private set; } = null!;

    /// <summary>What this run was asked to do.</summary>
    public LaunchOptions Options { get; private set; } = LaunchOptions.Defaults;

    /// <summary>One increasing clock for animation and auditing.</summary>
    public UiClock UiClock { get; } = new();

    /// <summary>The commands this run has used, so the palette puts them first.</summary>
    public PaletteRecency PaletteRecency { get; private set; } = new();

    /// <summary>The clock the universe time is read from.</summary>
    public ServerClock ServerClock { get; private set; } = null!;

    /// <summary>The server's replicated universe clock.</summary>
    public UniverseClock UniverseClock { get; private set; } = null!;

    /// <summary>Catches the system clock being set.</summary>
    public ClockWatchdog ClockWatchdog { get; private set; } = null!;

    /// <summary>The time the universe runs by, read from the server clock.</summary>
    public TimeProvider ServerTime { get; private set; } = TimeProvider.System;

    /// <summary>The sign-on, the session and the realtime connection.</summary>
    public OnlineServices? Online { get; private set; }

    /// <summary>How the player gets in.</summary>
    public EntryFlow? Entry { get; private set; }

    /// <summary>The staff area.</summary>
    public AdminMode? Admin { get; private set; }

    /// <summary>The staff audit log.</summary>
    public AdminAudit? AdminAudit { get; private set; }

    /// <summary>Staff accounts.</summary>
    public AdminStaff? AdminStaff { get; private set; }

    /// <summary>Staff feedback desk. Named apart from the game's feedback surface.</summary>
    public AdminFeedbackDesk? AdminFeedback { get; private set; }

    /// <summary>Staff edit of the shared game data.</summary>
    public AdminGameData? AdminGameData { get; private set; }

    /// <summary>Staff control of the game's own builds.</summary>
    public AdminReleases? AdminReleases { get; private set; }

    /// <summary>Staff control of the site's maintenance.</summary>
    public AdminMaintenance? AdminMaintenance { get; private set; }

    /// <summary>Keeps the universe clock in step with the server's.</summary>
    public UniverseClockSync? ClockSync { get; private set; }

    /// <summary>Staff control of the announcements.</summary>
    public AdminAnnouncements? AdminAnnouncements { get; private set; }

    /// <summary>Staff control of the roadmap.</summary>
    public AdminRoadmap? AdminRoadmap { get; private set; }

    /// <summary>Staff control of the service status.</summary>
    public AdminStatus? AdminStatus { get; private set; }

    /// <summary>Staff control of the site's home page.</summary>
    public AdminHome? AdminHome { get; private set; }

    /// <summary>The credit ledger for staff.</summary>
    public AdminLedger? AdminLedger { get; private set; }

    /// <summary>The reconciliation of the ledger.</summary>
    public AdminLedgerCheck? AdminLedgerCheck { get; private set; }

    /// <summary>Staff grants.</summary>
    public AdminGrants? AdminGrants { get; private set; }

    /// <summary>The transparency publication for staff.</summary>
    public AdminTransparency? AdminTransparency { get; private set; }

    /// <summary>Every recorded purchase, for staff.</summary>
    public AdminPayments? AdminPayments { get; private set; }

    /// <summary>The game's shared data, checked and cached.</summary>
    public GameDataStore? GameData { get; private set; }

    /// <summary>The published transparency data.</summary>
    public TransparencyReader? Transparency { get; private set; }

    /// <summary>Where the player's company is read from.</summary>
    public ICompanyGateway? CompanyGateway { get; private set; }

    /// <summary>The player's regions company.</summary>
    public AlteTor.App.Companies.PlayerCompany? Company { get; private set; }

    /// <summary>The announcements the player has heard.</summary>
    public AnnouncementBoard? Announcements { get; private set; }

    /// <summary>Whether the account has premium.</summary>
    public PremiumAccount? Premium { get; private set; }

    /// <summary>The planner session.</summary>
    public PlannerSession? Planner { get; private set; }

    /// <summary>Announcements that arrived while the connection was gone.</summary>
    public AnnouncementCatchUp? AnnouncementCatchUp { get; private set; }

    /// <summary>The public roadmap, fetched without signing in.</summary>
    public RoadmapReader? Roadmap { get; private set; }

    /// <summary>What the game has reported, as the header counter counts it.</summary>
    public Notices? Notices { get; private set; }

    /// <summary>The calls into the notification centre that fill it: notices as they are reported and announcements as they are heard.</summary>
    public NotificationSources? NotificationSources => _notificationSources;

    /// <summary>Reported faults and the player's feedback.</summary>
    public GameFeedback Feedback { get; private set; } = null!;

    /// <summary>The player's two-factor setup.</summary>
    public AccountSecurity? AccountSecurity { get; private set; }

    /// <summary>The account's own sign-ins, and ending them.</summary>
    public AccountSessions? AccountSessions { get; private set; }

    /// <summary>Deleting the account.</summary>
    public AccountDeletion? AccountDeletion { get; private set; }

    /// <summary>The reactive graph for the UI. Flushed each frame, after the main thread queue is drained.</summary>
    public Reactor Reactor { get; private set; } = null!;

    /// <summary>Where network and worker work hands its results to the main thread.</summary>
    public MainThreadQueue MainThread { get; private set; } = null!;

    /// <summary>The message lookup for the running locale.</summary>
    public Localizer Localizer { get; private set; } = null!;

    /// <summary>The fonts the whole client reads its voice from. One set, loaded once.</summary>
    public GameFonts Fonts { get; private set; } = null!;

    /// <summary>Fired after the new theme has been set on the root window.</summary>
    public event Action? ThemeChanged;

    /// <summary>What the running theme was built from.</summary>
    public ThemeOptions ThemeOptions => ThemeSpec.Options;

    /// <summary>What the player has marked. Created on first use.</summary>
    public SelectionStore Selection => _selection ??= new SelectionStore(Workspace);

    /// <summary>The main window's dock layout.</summary>
    public WindowLayout Layout => Workspace.Main.Layout;

    /// <summary>Saved layouts.</summary>
    public LayoutSession Layouts { get; private set; } = null!;

    /// <summary>Whether the saved layouts had to be set aside when they were read.</summary>
    public bool LayoutsRecovered { get; private set; }

    /// <summary>The stage's shared resources. Created on first use.</summary>
    public StageResources StageResources => _stageResources ??= new StageResources();

    /// <summary>Fires once the new preferences have been applied everywhere that reads them.</summary>
    public event Action? SettingsChanged;

    /// <summary>Fires when the shortcuts change, so the shell can re-read them.</summary>
    public event Action? ShortcutsChanged;

    /// <summary>Whether saved shortcuts were dropped because one no longer stood.</summary>
    public bool ShortcutsReset { get; private set; }

    /// <summary>The shortcuts in use. Never empty: a saved set that cannot be loaded is the defaults.</summary>
    public ShortcutRegistry Shortcuts { get; private set; } = ShortcutRegistry.Default(ShellInput.IsMac);

    /// <summary>The crash the previous run left behind. Null when the previous run was a clean one.</summary>
    public CrashRecord? LastCrash { get; private set; }

    /// <summary>Fires when a crash of an earlier run is found, so the shell can mention it.</summary>
    public event Action? CrashFound;

    /// <summary>The recent log lines, kept for the feedback window.</summary>
    public RecentLogLines RecentLog { get; } = new(linesKept: 500, linesSent: 50);

    /// <summary>The player's own settings.</summary>
    public ClientSettings Settings { get; private set; } = new();

    /// <summary>Whether the saved settings had to be set aside when they were read.</summary>
    public bool SettingsRecovered { get; private set; }

    /// <summary>Whether the language should be asked about on this first run.</summary>
    public bool FirstRunPending { get; private set; }

    /// <summary>The link to the bootstrapper that launched the game.</summary>
    public BootstrapperLink Bootstrapper { get; private set; } = null!;

    /// <summary>What the bootstrapper reported about this launch.</summary>
    public LaunchNews LaunchNews { get; private set; } = LaunchNews.None;

    /// <summary>The multiplier between this monitor's content scale and the theme's.</summary>
    private double _osScale = 1;

    /// <summary>The monitor the main window was last seen on.</summary>
    private int _screen = -1;

    /// <summary>The window's content scale: the monitor's scale times the theme's.</summary>
    public float ContentScale { get; private set; } = 1;

    /// <summary>Why the instance identity could not be applied, when it could not; null when it is in place.</summary>
    public string? IdentityProblem { get; private set; }

    /// <summary>The windows and their docks.</summary>
    public WorkspaceModel Workspace { get; } = new(TimeProvider.System, null);

    public GameWindows Windows { get; } = new();

    public ThemeSpec ThemeSpec { get; private set; } = ThemeSpec.For(
        new AlteTor.App.Theming.ThemeOptions(
            default(Density), 1, false, default(ColorVision), false, QualityTier.Medium, default(DensityAdjustment)));
    private StageResources? _stageResources;
    private SelectionStore? _selection;
    private string? _instancePipe;
    private bool _systemReducedMotion;
    private DateTimeOffset _startedAt;
    private CrashRecovery? _crashes;

    /// <inheritdoc />
    public override void _EnterTree()
    {
        _startedAt = TimeProvider.System.GetUtcNow();
        // Keeps _Process running while the tree is paused, so the queue, reactor and clocks keep
        // going.
        ProcessMode = ProcessModeEnum.Always;

        // A shell is mostly short-lived allocations; this latency mode keeps the collector out of frames until memory presses.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;

        const bool isInUserActiveDirectory = false;
        string[] args = OS.GetCmdlineUserArgs();
        Options = LaunchOptions.Parse(args, isInUserActiveDirectory);
        if (Options.StartupReportFile is not null)
        {
            _enterTree = StartupProbe.Mark();
        }

        // The log is started before anything that reports to it, including the handlers below.
        Log = GameLog.Start(BuildChannel.Production, Options.Automated, RecentLog);
        Bootstrapper = new BootstrapperLink(GameArguments.Parse(args), Log, null);
        _ = Bootstrapper.SayHelloAsync("0.5.4", RenderingServer.GetCurrentRenderingDriverName());
        // Every unhandled exception is logged. It is also recorded as a crash once crash reports
        // have started; before that, and in automated runs, it is only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var exception = e.ExceptionObject as Exception ?? new InvalidOperationException($"{e.ExceptionObject}");
            Log.Error("crash", "Unhandled exception.", exception);
            _crashes?.RecordCrash(exception);
        };
        // Unobserved task faults are logged but never recorded as crashes.
        TaskScheduler.UnobservedTaskException += (_, e) => Log.Error("task", "Unobserved task exception.", e.Exception);
        foreach (var warning in Options.Warnings)
        {
            Log.Warning("launch", warning);
        }

        // Created before anything that posts to it. An action that throws is reported to the log
        // through onError.
        MainThread = new MainThreadQueue(TimeProvider.System, onError: error => Log.Error("main-thread", "A queued action threw.", error));
        // Thread-affinity checks run only in debug builds.
        Reactor = new Reactor(
            onError: error => Log.Error("reactive", "A reactive update failed.", error),
            writeThread: OS.IsDebugBuild() ? new ThreadAffinity() : null);

        // Null on a normal launch. When present, the fixture supplies the clock, vault, transports
        // and API origin.
        var fixture = Fixture.ForLaunch(Options, ProjectSettings.GlobalizePath("res://"), TimeProvider.System, Log);
        var clock = fixture?.CreateClock() ?? TimeProvider.System;
        ServerClock = new ServerClock(clock);
        ServerTime = ServerClock.AsTimeProvider();
        UniverseClock = new UniverseClock(ServerClock);
        ClockWatchdog = new ClockWatchdog(TimeProvider.System, ServerClock, Log);

        // A fixture's origin wins over the Api option. The staging origin is used when neither is
        // given.
        var origin = fixture is not null ? Fixture.ApiOrigin : new Uri(Options.Api ?? "https://staging.altetor.example");
        var version = "0.5.4";
        // Automated runs keep tokens in memory only, so nothing is persisted between them.
        ITokenVault vault = fixture?.CreateVault() ?? (Options.Automated
            ? new MemoryTokenVault()
            : TokenVaults.ForThisSystem(
                ProjectSettings.GlobalizePath("user://"),
                AppIdentity.AppUserModelId(BuildChannel.Production),
                AppIdentity.WindowTitle(BuildChannel.Production),
                Log,
                TimeProvider.System));

        Online = new OnlineServices(new OnlineServicesOptions(
            origin, version, vault, (api, caller) => new PackageUpdater(new PackageUpdaterOptions(
                api,
                new HttpGameUpdateFeed(api, caller),
                AppIdentity.UpdateChannelOf(BuildChannel.Production),
                UpdatePlatform.Current,
                version,
                installedBy: fixture is null ? Bootstrapper.Launch : null,
                handOver: new ProcessHandOver(() => MainThread.Post(() => Quit(0))),
                clock: TimeProvider.System,
                log: Log)),
            Reactor,
            MainThread,
            TimeProvider.System,
            Log,
            Random.Shared.NextDouble)
        {
            Transport = fixture?.CreateTransport(Log),
            WebSocketTransport = fixture?.CreateWebSocketTransport(),
            ServerClock = ServerClock,
            UniverseClock = UniverseClock,
        });
        // Needs Online.Updates, so it must follow the creation of Online.
        LaunchNews = Bootstrapper.Report(Online.Updates, version);
        ClockSync = new UniverseClockSync(
            new HttpUniverseClockGateway(Online.Api.Anonymous, Online.Caller),
            ServerClock,
            UniverseClock,
            MainThread,
            TimeProvider.System);
        // A clock jump is passed on to both the session and the realtime connection.
        ClockWatchdog.Jumped += Online.Session.OnClockJumped;
        ClockWatchdog.Jumped += Online.Realtime.OnClockJumped;

        // Automated runs never read the player's settings file. Launch options are applied over
        // the settings in both cases.
        if (!Options.Automated)
        {
            _settingsStore = new SettingsStore(ProjectSettings.GlobalizePath("user://"), TimeProvider.System);
            Settings = _settingsStore.Load();
            SettingsRecovered = _settingsStore.Recovered;
        }
        Settings = Settings.Launched(Options);

        // This must run before ShortcutsReset is read, since the dropped bindings come from the
        // registry it builds.
        ApplyBindings();
        ShortcutsReset = Shortcuts.Dropped.Count > 0;
        if (ShortcutsReset)
        {
            Log.Warning("settings", $"{Shortcuts.Dropped.Count} saved shortcut(s) could not stand and went back to the defaults.");
        }
        Workspace.NewWindowStage = Settings.PopOutStage;
        // This needs Online, used by its account effect, and must come before Layouts is read
        // further down.
        StartLayouts();

        var languages = Languages.Embedded();
        if (isInUserActiveDirectory)
        {
            var firstRealLocale = languages.First(language => language.Tag == "en");
            languages = // ncrunch: no coverage
                [.. languages, Languages.Pseudo(firstRealLocale)];
        }
        // The locale is resolved from the command line, the saved settings and the OS locale. Real
        // and pseudo language tags are passed separately.
        var startup = StartupLocale.Resolve(
            Options.Locale,
            Settings,
            [OS.GetLocale()],
            [.. languages.Where(language => !language.Pseudo).Select(language => language.Tag)],
            [.. languages.Where(language => language.Pseudo).Select(language => language.Tag)]);
        // Automated runs are never asked about the language.
        FirstRunPending = startup.AskOnFirstRun && !Options.Automated;

        Localizer = new Localizer(languages, startup.Locale, key =>
        {
            Log.Error("i18n", $"No message for '{key}'.");
        }, DatesFor(Settings));
        // Until the first-run question is answered, a locale change is not saved; CompleteFirstRun
        // saves it.
        Localizer.LocaleChanged += () =>
        {
            if (!FirstRunPending)
            {
                SaveLocale();
            }
        };
        // Fonts must be loaded before the theme is built from them below.
        Fonts = GameFonts.Load();

        Entry = new EntryFlow(new EntryFlowOptions(
            Online.Startup,
            Online.Session,
            Online.Auth,
            new RememberedEmail(this),
            () => Localizer.Locale,
            Reactor,
            MainThread,
            TimeProvider.System,
            Log)
        {
            TwoFactor = Online.TwoFactor,
        });
        Admin = new AdminMode(new AdminModeOptions(Entry, Online.Session, Online.TwoFactor, Reactor, MainThread, TimeProvider.System));
        AdminAudit = new AdminAudit(new AdminAuditOptions(
            new HttpAdminAuditGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));
        AdminStaff = new AdminStaff(new AdminStaffOptions(
            new HttpAdminStaffGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));
        AdminFeedback = new AdminFeedbackDesk(this, new HttpAdminFeedbackGateway(Online.Api, Online.Caller));
        AdminGameData = new AdminGameData(new AdminGameDataOptions(
            new HttpAdminGameDataGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread,
            () => UniverseClock.NowUt));
        // One operations gateway is shared by releases, announcements, roadmap and status.
        var operations = new HttpAdminOperationsGateway(Online.Api, Online.Caller);
        AdminReleases = new AdminReleases(new AdminReleasesOptions(operations, Admin, Reactor, MainThread, ServerTime));
        AdminMaintenance = new AdminMaintenance(new AdminMaintenanceOptions(
            new HttpAdminMaintenanceGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));
        AdminAnnouncements = new AdminAnnouncements(new AdminAnnouncementsOptions(
            operations, Admin, Reactor, MainThread));
        AdminRoadmap = new AdminRoadmap(new AdminRoadmapOptions(operations, Admin, Reactor, MainThread));
        AdminStatus = new AdminStatus(new AdminStatusOptions(operations, Admin, Reactor, MainThread));
        AdminHome = new AdminHome(new AdminHomeOptions(
            new HttpAdminHomeGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));
        var ledger = new HttpAdminLedgerGateway(Online.Api, Online.Caller);
        // The same gateway fills both gateway slots. Ledger, ledger check and grants share these
        // options.
        var ledgerOptions = new AdminLedgerOptions(ledger, ledger, Admin, Reactor, MainThread);
        AdminLedger = new AdminLedger(ledgerOptions);
        AdminLedgerCheck = new AdminLedgerCheck(ledgerOptions);
        AdminGrants = new AdminGrants(ledgerOptions);
        AdminTransparency = new AdminTransparency(new AdminTransparencyOptions(
            new HttpAdminTransparencyGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));
        AdminPayments = new AdminPayments(new AdminPaymentsOptions(
            new HttpAdminPaymentsGateway(Online.Api, Online.Caller), Admin, Reactor, MainThread));

        // Reads through the anonymous API, so it works signed out.
        Transparency = new TransparencyReader(new TransparencyReaderOptions(
            new HttpPublicTransparencyGateway(Online.Api.Anonymous, Online.Caller),
            Reactor,
            MainThread,
            ServerTime));

        CompanyGateway = new HttpCompanyGateway(Online.Api, Online.Caller);
        Company = new PlayerCompany(new PlayerCompanyOptions(
            CompanyGateway,
            Reactor.Computed(() => Entry.Screen.Value == EntryScreen.SignedIn),
            Reactor,
            MainThread));
        // Settings is read through a delegate, so later settings changes are seen.
        Notices = new Notices(() => Settings);
        // With no front window, the toast is not shown.
        Notices.Toasted += notification => Windows.Front()?.Toasts.Show(notification);
        _notificationSources = new NotificationSources(Notices, ServerTime)
        {
            Locale = () => Localizer.Locale, // Resolved when the call lands, not when it begins.
        };
        // The returned subscription is disposed on exit.
        _notificationsHeard = _notificationSources.Attach(Online.Realtime, UniverseClock, Reactor);
        Announcements = new AnnouncementBoard(ServerTime, Reactor);
        Announcements.Toasted += _notificationSources.Announcement;
        Online.Realtime.Announcement += Announcements.Hear;
        Premium = new PremiumAccount(new PremiumAccountOptions(
            new HttpPremiumGateway(Online.Api, Online.Caller),
            Online.Session.Account,
            Online.Session.IsSignedIn,
            Reactor,
            MainThread,
            TimeProvider.System));
        Online.Realtime.PremiumChanged += Premium.Hear;
        Online.Realtime.Reconnected += Premium.Reconnected;
        var publicContent = new HttpPublicContentGateway(Online.Api.Anonymous, Online.Caller);
        Roadmap = new RoadmapReader(publicContent, Reactor, MainThread);
        AnnouncementCatchUp = new AnnouncementCatchUp(publicContent, Announcements, MainThread, Log);
        // Catches up once at start and again on every reconnect; the tasks are not awaited.
        Online.Realtime.Reconnected += () => AnnouncementCatchUp.CatchUpAsync();
        AnnouncementCatchUp.CatchUpAsync();
        Feedback = new GameFeedback(this);
        var gameData = new HttpGameDataGateway(Online.Api.Anonymous, Online.Caller);
        // Automated runs keep no game data on disk.
        IGameDataCache cache = Options.Automated
            ? new NoGameDataCache()
            : new GameDataFileCache(ProjectSettings.GlobalizePath("user://game-data"));
        GameData = new GameDataStore(new GameDataStoreOptions(gameData, cache, Reactor, MainThread,
            work => Task.Run(work), Log));
        Online.Realtime.GameDataVersion += version => GameData.HearAsync(
            GameDataVersion.Of(version));
        // Game data is refreshed on every reconnect.
        Online.Realtime.Reconnected += () => GameData.RefreshAsync();
        AccountSecurity = new AccountSecurity(new AccountSecurityOptions(
            Online.Session, Online.Account, Online.TwoFactor, Reactor, MainThread, Log));
        AccountSessions = new AccountSessions(Online.Session, Online.Account, Reactor, MainThread);
        AccountDeletion = new AccountDeletion(new AccountDeletionOptions(
            Online.Session, Online.Account, AccountSecurity, Reactor, MainThread, Log));
        Planner = new PlannerSession(new HttpPlannerGateway(Online.Api.Anonymous, Online.Caller), Reactor, MainThread);

        var root = GetTree().Root;
        // Godot's own translation is off on the root; text comes from the Localizer.
        root.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        // Frames drawn before the UI paints show the palette background.
        RenderingServer.SetDefaultClearColor(GamePalette.Background);

        // Read once. ChangeSettings reuses this answer rather than asking again.
        _systemReducedMotion = SystemAsksForReducedMotion();

        ThemeSpec = ThemeSpec.For(ThemeOptions.From(Settings, Options.Density.GetValueOrDefault(), _systemReducedMotion));

        // Monitors are set before StartWindow, so the saved window is placed against the monitors
        // that exist.
        Layouts.SetMonitors(WindowSetup.Monitors());

        ContentScale = WindowSetup.Apply(root, Options, ThemeOptions.Scale, Layouts.StartWindow());
        // The monitor's own share of the content scale. For example, a content scale of 1.5 under
        // a theme scale of 1.25 gives 1.2.
        _osScale = ContentScale / ThemeOptions.Scale;
        // The starting screen is recorded so the first FollowScreen check does not read as a move.
        _screen = root.CurrentScreen;
        root.Theme = ThemeFactory.Build(ThemeOptions, Fonts);
        ApplyVsync();
        CheckChannelFeature();
        Log.Info("startup", StartupLine.Describe(Localizer.Locale, ContentScale));
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        // Icon generation quits before the instance claim and every service start.
        if (Options.MakeIcons)
        {
            AppIcon.MakeIcons();
            Quit(0);
            return;
        }

        if (!Options.Automated && !ClaimInstance())
        {
            // A second launch drops its autosave so nothing it holds is written over the running
            // instance's layouts. Nothing below is started for it.
            _autosave?.Dispose();
            _autosave = null;
            return;
        }

        // Reads what was logged before the previous run stopped.
        if (!Options.Automated)
        {
            StartCrashReports();
        }

        Entry!.StartAsync();
        // Added to the tree so it receives frame processing.
        AddChild(Feedback.Frames);
        Feedback.Service.StartAsync();
        // Runs after ClaimInstance, so the pipe name is known here; in automated runs it is null.
        SaveBootstrapSettings();
        IdentityProblem = AppIcon.Apply(GetTree().Root, BuildChannel.Production, Bootstrapper.Launch);
        if (IdentityProblem is not null)
        {
            Log.Warning("identity", IdentityProblem);
        }

        if (Options.Metrics)
        {
            AddChild(new Metrics());
        }
        if (Options.ScreenshotFolder is { } screenshotFolder)
        {
            AddChild(new Screenshots { Folder = screenshotFolder });
        }
        if (Options.SelfTest)
        {
            AddChild(new SelfTest());
        }
        if (Options.Probe is { } probe)
        {
            if (StageProbes.Create(probe, Options.ProbeFolder) is { } script)
            {
                AddChild(script);
            }
            else
            {
                // An unknown probe ends the run with exit code 1.
                Quit(1);
            }
        }
        if (Options.ShaderCheck)
        {
            AddChild(new ShaderCheck());
        }
        if (Options.StartupReportFile is { } startupReportFile)
        {
            AddChild(new StartupProbe { ReportFile = startupReportFile, EnterTree = _enterTree });
        }
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        UiClock.Tick(delta);

        // Early, so work queued on the main thread does not wait a whole frame before anything reacts.
        MainThread.Drain(MainThreadBudget);
        Reactor.Flush();
        // Delivered after the flush, so selection listeners see the updated graph.
        Selection.Deliver();
        ClockWatchdog.Tick();
        Admin!.Tick();
        FollowScreen();
        WatchStageStates();

        // The timed quit is ignored in self-test, screenshot and probe runs.
        if (Options.QuitAfterSeconds is { } seconds
            && UiClock.Seconds >= seconds
            && !Options.SelfTest
            && Options.ScreenshotFolder is null
            && Options.Probe is null)
        {
            // The invariant culture keeps the log line the same in every locale.
            Log.Info("quit", string.Create(CultureInfo.InvariantCulture, $"After {seconds} s."));
            Quit(0);
        }
    }

    /// <summary>When the stage states are next looked at.</summary>
    private double _stageWatchAt;

    /// <summary>Writes a layout to disk when what it shows has changed.</summary>
    public void LayoutStateChanged()
    {
        _autosave?.Changed();
    }

    private void WatchStageStates()
    {
        // With nowhere to write, moving a column around would only build a document nobody keeps.
        if (_autosave is null || Layouts.Account is null || UiClock.Seconds < _stageWatchAt)
        {
            return;
        }
        _stageWatchAt = UiClock.Seconds + 0.25;

        // Every window is asked before anything acts.
        var moved = false;
        // `|=` is used rather than `||` so every window is asked, even after one has already
        // reported a move; short-circuiting would skip the rest.
        foreach (var shell in Windows.All)
        {
            moved |= shell.StageStatesMoved();
        }
        if (moved)
        {
            _autosave.Changed();
        }
    }

    /// <summary>When the screen the main window is on is next looked at.</summary>
    private double _screenCheckAt;

    private void FollowScreen()
    {
        // Screenshot runs keep the scale they started with.
        if (UiClock.Seconds < _screenCheckAt || Options.ScreenshotFolder is not null)
        {
            return;
        }
        _screenCheckAt = UiClock.Seconds + 0.25;

        var root = GetTree().Root;
        // The window is reported on every check, before the screen comparison, so its bounds and
        // mode are kept even when the screen is unchanged.
        ReportMainWindow(root);
        var screen = root.CurrentScreen;
        if (screen == _screen)
        {
            return;
        }
        _screen = screen;

        var scale = WindowSetup.OsScale(root);
        // Moving between displays with the same scale only updates the remembered screen; the
        // window is not rescaled.
        if (Math.Abs(scale - _osScale) < 0.000001)
        {
            return; // Moving between displays does happen at an equal scale.
        }
        _osScale = scale;
        // For example, a monitor scale of 1.5 times a theme scale of 1.25 gives 1.875.
        ContentScale = (float)(_osScale * ThemeOptions.Scale);
        WindowSetup.Rescale(root, ContentScale);
        Log.Info("window", string.Create(CultureInfo.InvariantCulture,
            $"The main window moved to screen {screen}: scale {ContentScale:0.##}."));
    }

    /// <summary>After the first-run question: the chosen language is saved from now on.</summary>
    public void CompleteFirstRun()
    {
        FirstRunPending = false;
        SaveLocale();
    }

    /// <summary>Rebuilds the chrome for new theme options: the scale, the theme resource, and the change signal.</summary>
    public void ApplyTheme(ThemeOptions options)
    {
        var spec = ThemeSpec.For(options);
        // The same options cause no rebuild and no ThemeChanged.
        if (spec.Options == ThemeOptions)
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var root = GetTree().Root;

        // Before the theme is swapped, so theme and size are one paint as far as anyone sees.
        if (spec.Options.Scale != ThemeOptions.Scale)
        {
            // The OS multiplier stays and only the theme's share changes: 1.2 × a new theme scale
            // of 1.5 gives a content scale of 1.8.
            ContentScale = (float)(_osScale * spec.Options.Scale);
            WindowSetup.Rescale(root, ContentScale);
        }

        ThemeSpec = spec;
        // The old theme is disposed only after the new one is set, so the root never holds a
        // disposed theme.
        var previous = root.Theme;
        root.Theme = ThemeFactory.Build(ThemeOptions, Fonts);
        previous?.Dispose();
        ThemeChanged?.Invoke();

        var milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        GD.Print(string.Create(CultureInfo.InvariantCulture,
            $"[theme] {ThemeOptions.Density}, scale {ThemeOptions.Scale:0.##}, {ThemeOptions.ColorVision}, reduce transparency {ThemeOptions.ReduceTransparency}, {ThemeOptions.Tier}: built and sent to every control in {milliseconds:0.0} ms"));
    }

    /// <summary>Stores new settings and applies everything that can change without a restart.</summary>
    public void ChangeSettings(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // When the bindings did not change, the registry in use is kept.
        var registry = settings.Bindings != Settings.Bindings
            ? new ShortcutRegistry(ShellInput.IsMac, settings.Bindings)
            : Shortcuts;
        settings = settings with { Bindings = registry.Bindings };
        // Unchanged settings do nothing: no save, no theme rebuild, no events. This also covers an
        // edit whose only change was bindings that were all dropped.
        if (settings == Settings)
        {
            return;
        }

        // The old settings are kept so vsync and bindings can be compared after Settings has been
        // replaced.
        var previous = Settings;
        Shortcuts = registry;
        SaveSettings(settings);
        Workspace.NewWindowStage = Settings.PopOutStage;

        // Density is taken from the running theme, not from the settings. The system's
        // reduced-motion answer is the one read at start.
        ApplyTheme(ThemeOptions.From(Settings, ThemeOptions.Density, _systemReducedMotion));
        Localizer.SetDates(DatesFor(Settings));
        if (Settings.Vsync != previous.Vsync)
        {
            ApplyVsync();
        }

        // Fires only after theme, dates and vsync are applied, so listeners read a consistent
        // state.
        SettingsChanged?.Invoke();
        if (Settings.Bindings != previous.Bindings)
        {
            ShortcutsChanged?.Invoke();
        }
    }

    /// <summary>Frees what the garbage collector is holding for Godot before the process ends.</summary>
    public void Quit(int exitCode)
    {
        // Frees engine objects held only by collected managed wrappers before the tree quits.
        FreeCollectedEngineObjects();
        GetTree().Quit(exitCode);
    }

    public static void FreeCollectedEngineObjects()
    {
        // The collect, wait and collect again: finalizers run by the first pass can release
        // objects that only the second pass frees.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>Drops the command palette's recency.</summary>
    public void ForgetPaletteRecency()
    {
        PaletteRecency = new PaletteRecency();
    }

    /// <summary>Clears what a signed-in account left behind, so those notices cannot be shown under someone else.</summary>
    public void ForgetNotifications()
    {
        // Throws when called before the host has entered the tree, since Notices is set there.
        Notices!.Centre.Clear();
        _notificationSources?.Forget();
        Announcements?.Forget();
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Release order matters. The account effect goes first so no layout switch is posted
        // during teardown, and the autosave is flushed before it is disposed so a pending write
        // still lands. The log goes last so every step before it can still report.
        _followAccount?.Dispose();
        _autosave?.Flush();
        _autosave?.Dispose();
        _instanceChannel?.Dispose();
        _notificationsHeard?.Dispose();
        AdminAudit!.Dispose();
        AdminStaff!.Dispose();
        AdminFeedback!.Dispose();
        AdminGameData!.Dispose();
        AdminReleases!.Dispose();
        AdminMaintenance!.Dispose();
        ClockSync!.Dispose();
        AdminAnnouncements!.Dispose();
        AdminRoadmap!.Dispose();
        AnnouncementCatchUp!.Dispose(); // Before the board it feeds.
        Roadmap!.Dispose();
        AdminStatus!.Dispose();
        AdminHome!.Dispose();
        AdminLedger!.Dispose();
        AdminLedgerCheck!.Dispose();
        AdminGrants!.Dispose();
        AdminTransparency!.Dispose();
        AdminPayments!.Dispose();
        Premium!.Dispose();
        Planner!.Dispose();
        GameData!.Dispose();
        Transparency!.Dispose();
        AccountDeletion!.Dispose();
        AccountSecurity!.Dispose();
        AccountSessions!.Dispose();
        Company!.Dispose();
        Admin!.Dispose();
        Entry!.Dispose();
        // Waits at most FeedbackFlushLimit (2 s) for queued feedback before the desk is disposed,
        // so quitting is never held longer than that.
        Feedback.Service.Flush(FeedbackFlushLimit);
        Feedback.Dispose();
        // Online goes after everything built on its API, session and realtime, since those were
        // handed its parts.
        Online!.Dispose();
        _crashes?.End();
        // Still null when the instance was not claimed, as in automated runs or a second launch.
        _instanceLock?.Dispose();
        Log.Dispose();
    }

    /// <summary>Marks this run as started, so that a crash is found at the next start, and looks at what the previous run left.</summary>
    private void StartCrashReports()
    {
        _crashes = new CrashRecovery(new CrashRecoveryOptions(
            ProjectSettings.GlobalizePath("user://"),
            GameLog.Folder(BuildChannel.Production),
            // The engine's own log file, when it keeps one; the rotated copy of the previous run's is read beside it.
            ProjectSettings.GlobalizePath(ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log").AsString()),
            BuildInfo.Version,
            BuildChannel.Production,
            UpdatePlatform.Current,
            _startedAt,
            new HttpClientReportGateway(Online!.Api.Anonymous, Online.Caller),
            () => Settings.SendDiagnostics,
            TimeProvider.System,
            Log,
            Guid.NewGuid));
        // The marker is written before anything else can crash; the look back is not awaited.
        _crashes.Begin();
        _ = RecoverCrashAsync(_crashes);
    }

    // Finding what the previous run logged, and sending it.
    private async Task RecoverCrashAsync(CrashRecovery crashes)
    {
        try
        {
            // ConfigureAwait(false) lets the code below run off the main thread, so LastCrash is
            // set through the queue. Any failure is logged as a warning and not rethrown.
            var crash = await crashes.RecoverAsync(CancellationToken.None).ConfigureAwait(false);
            if (crash is not null)
            {
                MainThread.Post(() =>
                {
                    LastCrash = crash;
                    CrashFound?.Invoke();
                });
            }
            await crashes.SendPendingAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Warning("crash-report", "The previous run's crash could not be looked at.", exception);
        }
    }

    /// <summary>Reads the saved arrangements and keeps writing them after that.</summary>
    private void StartLayouts()
    {
        // Automated runs start from an empty library and never save.
        var library = LayoutLibrary.Empty;
        if (!Options.Automated)
        {
            _workspaceStore = new WorkspaceStore(ProjectSettings.GlobalizePath("user://"), TimeProvider.System);
            library = _workspaceStore.Load();
            LayoutsRecovered = _workspaceStore.Recovered;
        }
        Layouts = new LayoutSession(Workspace, library)
        {
            Capture = KeepStageStates,
        };

        // Deferred to the next idle moment, so the stage states are applied after the windows are open.
        Layouts.Applied += () => Callable.From(ApplyStageStates).CallDeferred();

        var store = _workspaceStore;
        if (store is not null)
        {
            _autosave = new LayoutAutosave(new LayoutAutosaveOptions(
                TimeProvider.System,
                MainThread,
                Layouts.Keep,
                store.Save,
                error => Log.Warning("layout", "The layout was not saved.", error)));
            // Workspace and library changes both schedule a save.
            Workspace.Changed += _autosave.Changed;
            Layouts.LibraryChanged += _autosave.Changed;
        }

        // The account is followed on the main thread.
        _followAccount = Reactor.Effect(() =>
        {
            var account = Online!.Session.Account.Value;
            var id = account?.Id;
            var staff = account?.IsStaff ?? false;
            MainThread.Post(() => FollowAccount(id, staff));
        });
    }

    private void FollowAccount(string? account, bool staff)
    {
        if (account is null)
        {
            // Signing out, or having no account, leaves the account's layouts.
            Layouts.SignOut();
            return;
        }

        if (Layouts.SignIn(account, staff))
        {
            Log.Info("layout", "The account's layout came back.");
        }
    }

    private void KeepStageStates()
    {
        foreach (var shell in Windows.All)
        {
            shell.KeepStageStates();
        }
    }

    private void ApplyStageStates()
    {
        foreach (var shell in Windows.All)
        {
            shell.ApplyStageStates();
        }
    }

    /// <summary>Where the main window is, and the windows moved off monitors that are gone.</summary>
    private void ReportMainWindow(Window root)
    {
        // Headless and screenshot runs do not track window placement.
        if (DisplayServer.GetName() == "headless" || Options.ScreenshotFolder is not null)
        {
            return;
        }

        if (WindowSetup.PlaceOf(root) is var (bounds, mode))
        {
            // With no bounds read, the main window keeps its known bounds while its mode is still
            // updated.
            Workspace.SetBounds(WindowId.Main, bounds ?? Workspace.Main.Bounds, mode);
        }

        // Windows left on monitors that are gone are moved to the bounds the session gives them.
        foreach (var move in Layouts.ScreensChanged(WindowSetup.Monitors()))
        {
            var window = Windows.WindowOf(move.Id);
            if (window is not null)
            {
                window.Position = new Vector2I(move.Bounds.X, move.Bounds.Y);
                window.Size = new Vector2I(move.Bounds.Width, move.Bounds.Height);
            }
        }
    }

    /// <summary>Takes the per-user instance lock. The first run keeps it for as long as it is open; a later one only reaches the pipe to hand its address over, then stops running.</summary>
    private bool ClaimInstance()
    {
        var userData = ProjectSettings.GlobalizePath("user://");
        var pipe = InstanceChannel.PipeName(userData);
        _instanceLock = InstanceLock.TryAcquire(userData);
        if (_instanceLock is null)
        {
            // Not awaited. The claim fails at once, and the hand-over later posts the quit.
            _ = HandOverAsync(pipe);
            return false;
        }

        _instancePipe = pipe;
        _instanceChannel = InstanceChannel.Listen(pipe, request => MainThread.Post(() => OnInstanceRequest(request)), Log, TimeProvider.System);
        return true;
    }

    private async Task HandOverAsync(string pipe)
    {
        // An address given at launch is forwarded to be opened; otherwise the running game is only
        // brought forward.
        var request = Options.Open is { } address
            ? (InstanceRequest)new InstanceRequest.Open(address.ToString())
            : new InstanceRequest.Focus();
        var reached = false;
        try
        {
            reached = await InstanceChannel.SendAsync(pipe, request);
        }
        catch (Exception exception)
        {
            Log.Warning("instance", "Could not reach the running game.", exception);
        }

        // A second launch still greets the bootstrapper before it quits.
        await Bootstrapper.SayHelloAsync("0.5.4", RenderingServer.GetCurrentRenderingDriverName());
        Log.Info("instance", reached
            ? "The game is already running; it was asked to come to the front."
            : "The game is already running but did not answer.");
        MainThread.Post(() => Quit(0));
    }

    private void OnInstanceRequest(InstanceRequest request)
    {
        var tree = GetTree();
        var root = tree.Root;
        // A minimised window is restored before it takes focus.
        if (root.Mode == Window.ModeEnum.Minimized)
        {
            root.Mode = Window.ModeEnum.Windowed;
        }
        root.GrabFocus();

        if (request is InstanceRequest.Open open)
        {
            if (PanelAddress.TryParse(open.Address, out var address))
            {
                Workspace.Open(address);
            }
            else
            {
                // The window has already been brought forward even when the address cannot be
                // read.
                Log.Warning("instance", "Another launch asked to open an unreadable address."); // ncrunch: no coverage
            }
        }
    }

    private void SaveLocale()
    {
        // A pseudo-localised run is not the player's choice, so it must not be remembered over it.
        if (Localizer.Language.Pseudo || Settings.Locale == Localizer.Locale)
        {
            return;
        }

        SaveSettings(Settings with { Locale = Localizer.Locale });
        // Keeps the bootstrapper's copy of the locale in step with the saved settings.
        SaveBootstrapSettings();
    }

    private void ApplyBindings()
    {
        Shortcuts = new ShortcutRegistry(ShellInput.IsMac, Settings.Bindings);

        // The settings are made to match the set that stands, so the next save starts from it.
        if (Shortcuts.Bindings != Settings.Bindings)
        {
            Settings = Settings with { Bindings = Shortcuts.Bindings };
        }
    }

    private void SaveSettings(ClientSettings settings)
    {
        Settings = settings;
        if (_settingsStore is null)
        {
            return; // Automated runs do not write the player's settings.
        }

        try
        {
            // Settings is already replaced in memory, so a failed write leaves the running client
            // on the new values. Only IO and access errors are caught; any other error propagates.
            _settingsStore.Save(Settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warning("settings", "Not saved.", error);
        }
    }

    /// <summary>Automated runs show every date in UTC.</summary>
    private DateDisplay DatesFor(ClientSettings settings)
    {
        // Automated runs show dates in UTC; other runs use the local zone.
        var now = Options.Automated ? TimeZoneInfo.Utc : TimeZoneInfo.Local;
        return new DateDisplay(now, settings.Clock);
    }

    private bool SystemAsksForReducedMotion()
    {
        // Automated runs never take the system's reduced-motion preference. Only a reply of 1
        // counts as yes.
        return !Options.Automated && DisplayServer.AccessibilityShouldReduceAnimation() == 1;
    }

    private void ApplyVsync()
    {
        DisplayServer.WindowSetVsyncMode(Settings.Vsync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
    }

    private void SaveBootstrapSettings()
    {
        // The locale is passed as null while the first-run question is pending or a pseudo
        // language runs, so neither is kept as the player's choice.
        Bootstrapper.SaveSettings(FirstRunPending || Localizer.Language.Pseudo ? null : Localizer.Locale, _instancePipe);
    }

    // A build only runs with its own feature tag.
    private void CheckChannelFeature()
    {
        foreach (var channel in new[] { BuildChannel.Production, BuildChannel.Beta })
        {
            var set = OS.HasFeature(AppIdentity.FeatureTag(channel));
            // The Production tag must be set and the Beta tag absent. Each mismatch is logged as an
            // error and startup carries on.
            if (set != (channel == BuildChannel.Production))
            {
                Log.Error("identity", $"The build is {BuildChannel.Production} but the feature tag {AppIdentity.FeatureTag(channel)} is {(set ? "set" : "missing")}.");
            }
        }
    }

    private sealed class RememberedEmail(AppHost host) : IRememberedEmail // ncrunch: no coverage
    {
        public string? Email => host.Settings.LastEmail;

        public void Remember(string email)
        {
            // The settings are written only when the email differs.
            if (host.Settings.LastEmail != email)
            {
                host.SaveSettings(host.Settings with { LastEmail = email });
            }
        }
    }

}
