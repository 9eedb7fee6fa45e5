using System.Threading;
using System.Threading.Tasks;
using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>
/// What the release list screen shows right now. <see cref="Error"/> is what the last read failed with -
/// a failure to fetch the list keeps what is already there.
/// </summary>
public sealed record ReleasesView(AdminLoad Load, IReadOnlyList<ReleaseInfo> Releases, OnlineClients? Online, AppError? Error)
{
    /// <summary>
    /// Before anything has been asked - the state a logout has to leave behind too, or one account's
    /// list would still be on screen when the next one signs in.
    /// </summary>
    public static ReleasesView Idle { get; } = new(AdminLoad.Idle, [], Online: null, Error: null);
}

/// <summary>
/// What <see cref="AdminReleases"/> is built from.
/// </summary>
public sealed record AdminReleasesOptions(
    IAdminReleasesGateway Gateway,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time);

/// <summary>
/// What the release form holds right now, and how much of it is wrong. Ready to act on once
/// <see cref="Problems"/> is empty. It is not reactive: it is read once, when the admin sends.
/// </summary>
public sealed class ReleaseScheduleDraft
{
    /// <summary>
    /// The version to roll out.
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>
    /// What the release brings.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// The warning a client gets before quitting - 300 (five minutes) by default.
    /// </summary>
    public int CountdownSeconds { get; set; } = 300;

    /// <summary>
    /// The reason this is wrong, or null.
    /// </summary>
    public Msg? VersionProblem() => SemVer.Parse(JsText.Trim(Version)) is null ? L.Admin.Releases.VersionInvalid : null;

    /// <inheritdoc cref="VersionProblem"/>
    public Msg? CountdownProblem() => CountdownSeconds < 0 ? L.Admin.Releases.CountdownNegative : null;

    /// <summary>
    /// Every reason this is wrong - one per field.
    /// </summary>
    public IReadOnlyList<Msg> Problems() =>
    [
        .. new Msg?[] { VersionProblem(), CountdownProblem() }.OfType<Msg>(),
    ];

    /// <summary>
    /// Whether this is worth sending at all.
    /// </summary>
    public bool Ready => Problems().Count == 0;
}

/// <summary>
/// The update-enforcement screen: plan a release and end one. Not reactive apart from
/// <see cref="View"/>.
/// </summary>
public sealed class AdminReleases : IDisposable
{
    /// <summary>
    /// What registering a release asks the operator to explain.
    /// </summary>
    public static HeavyAction RegisterAction { get; } =
        new(Irreversible: true, Target: null, StepUp: true, LinkRequired: false);

    /// <summary>
    /// What ending a release asks the operator to explain.
    /// </summary>
    public static HeavyAction CancelAction(string version) => new(true, version, StepUp: true, false);

    private readonly AdminReleasesOptions _options;
    private readonly State<ReleasesView> _view;
    private readonly CancellationTokenSource _stop = new();

    private int _generation;
    private bool _polling;
    private bool _disposed;

    public AdminReleases(AdminReleasesOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(ReleasesView.Idle);

        // This is unsubscribed in Dispose, so a disposed screen is not reset by later logouts.
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<ReleasesView> View => _view;

    /// <summary>
    /// What the account's permission says - <see cref="StaffDecision.Allowed"/>, or why not.
    /// </summary>
    public StaffDecision May => _options.Admin.May(StaffPermission.ReleasesManage);

    /// <summary>
    /// The message to show instead of the screen, if any.
    /// </summary>
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.ReleasesManage, May);

    /// <summary>
    /// Where a release is right now, entirely judged off its own clock - see <see cref="ReleasePhase"/>.
    /// </summary>
    public ReleasePhase PhaseOf(ReleaseInfo release)
    {
        ArgumentNullException.ThrowIfNull(release);

        // A cancelled release stays Cancelled whatever its time. EnforceAt equal to now already
        // counts as Enforced.
        return release.CancelledAt is not null
            ? ReleasePhase.Cancelled
            : release.EnforceAt > _options.Time.GetUtcNow() ? ReleasePhase.Pending : ReleasePhase.Enforced;
    }

    /// <summary>
    /// How long until a pending release lands, rounded up so the last few seconds never read as zero
    /// too early - null once it has.
    /// </summary>
    public long? SecondsLeft(ReleaseInfo release) =>
        PhaseOf(release) == ReleasePhase.Pending
            ? (long)Math.Ceiling((release.EnforceAt - _options.Time.GetUtcNow()).TotalSeconds)
            : null;

    /// <summary>
    /// The version a client is now required to be on - the highest enforced release, semver-wise. Only
    /// ever <see cref="ReleasePhase.Enforced"/> - a pending one has not taken effect yet.
    /// </summary>
    public string? RequiredVersion() => _view.Value.Releases
        .Where(release => PhaseOf(release) == ReleasePhase.Enforced)
        .Select(release => release.Version)
        .Where(version => SemVer.Parse(version) is not null)
        .OrderByDescending(version => version, Comparer<string>.Create(SemVer.Compare))
        .FirstOrDefault();

    /// <summary>
    /// Loads the list afresh - what opening the screen does, and what retrying a failure does.
    /// </summary>
    public async Task OpenAsync()
    {
        // The generation is taken before any await, so the latest OpenAsync always wins over
        // earlier ones.
        var generation = ++_generation;

        // The error is cleared but the old list stays visible while loading.
        _view.Value = _view.Value with { Load = AdminLoad.Loading, Error = null };

        await ReadAsync(generation);
    }

    /// <summary>
    /// One quiet poll - what keeps the list current while the screen is open. Never polls while
    /// nothing is on screen yet, or while another poll runs.
    /// </summary>
    public async Task PollAsync()
    {
        // Polls run only from Ready. After a failed poll the load becomes Stale, so polling
        // stays off until OpenAsync succeeds again.
        if (_view.Value.Load != AdminLoad.Ready || _polling)
        {
            return;
        }

        _polling = true;

        try
        {
            // The poll reads under the current generation, so an OpenAsync or Clear that happens
            // while it waits discards its result.
            await ReadAsync(_generation);
        }
        finally
        {
            // This is reset in finally because an exception other than ApiRequestException escapes
            // ReadAsync, and leaving the flag set would block every later poll.
            _polling = false;
        }
    }

    /// <summary>
    /// Registers a release - then re-reads the list.
    /// </summary>
    public async Task RegisterAsync(ReleaseScheduleDraft draft, HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(request);

        // The draft is checked again at send time, since the form may have changed after it was
        // last shown as ready.
        if (!draft.Ready)
        {
            throw new InvalidOperationException("The release's form has problems.");
        }

        // The values are trimmed the same way VersionProblem trims them, so what was validated is
        // what is sent.
        int generation = _generation;
        await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.RegisterAsync(
            JsText.Trim(draft.Version),
            JsText.Trim(draft.Notes),
            draft.CountdownSeconds,
            ReasonOf(request),
            cancel));

        // This line is reached only if registering did not throw. A failed register leaves the
        // list as it was.
        await ReadAsync(generation);
    }

    /// <summary>
    /// Ends a release, then re-reads.
    /// </summary>
    public async Task CancelAsync(string version, HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(request);

        int generation = _generation;
        await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.CancelAsync(version, ReasonOf(request), cancel));

        await ReadAsync(generation);
    }

    public void Dispose()
    {
        _disposed = true;

        _options.Admin.Cleared -= Clear;

        _stop.Cancel();
        _stop.Dispose();
    }

    private static AdminReason ReasonOf(HeavyActionRequest request) =>
        new(request.Reason, request.Link, request.TwoFactorCode);

    private async Task ReadAsync(int generation)
    {
        // The online count is fetched even when the list fetch failed. The two calls run one after
        // the other, not side by side.
        var stop = _stop.Token;
        var (releases, fetchError) = await AttemptAsync(_options.Gateway.ListAsync(stop));
        var (online, onlineError) = await AttemptAsync(_options.Gateway.OnlineAsync(stop));

        // OpenAsync and Clear both bump _generation, so a read that started before a reopen or a
        // logout finds its number stale and drops its result rather than painting over the newer
        // state. Disposal drops it the same way.
        if (generation != _generation || _disposed)
        {
            return;
        }

        if (releases is null)
        {
            // A failed reload keeps the list already on screen (Stale). Only a failure with
            // nothing loaded yet reads as Failed.
            _view.Value = _view.Value with
            {
                Load = _view.Value.Load == AdminLoad.Ready ? AdminLoad.Stale : AdminLoad.Failed,
                Error = fetchError,
            };

            return;
        }

        _view.Value = _view.Value with
        {
            Load = AdminLoad.Ready,
            Releases = releases,
            Online = online ?? _view.Value.Online,
            Error = onlineError,
        };
    }

    private void Clear()
    {
        // Bumping the generation makes reads still in flight from the previous account drop their
        // results.
        _generation++;

        _view.Value = ReleasesView.Idle;
    }

    /// <summary>
    /// Exactly one of the two - the value, or why there is none (this call was cancelled on dispose,
    /// or the request failed for a reason of its own).
    /// </summary>
    private async Task<(T? Value, AppError? Error)> AttemptAsync<T>(Task<T> call)
        where T : class
    {
        try
        {
            return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return (null, null);
        }
        catch (Api.ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
