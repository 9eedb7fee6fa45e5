using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>The windows view, re-derived whenever something changes.</summary>
public sealed record MaintenanceView(
    AdminLoad Load,
    MaintenanceOverview? Overview,
    AppError? Error)
{
    public static MaintenanceView Idle { get; } = new(AdminLoad.Idle, null, null);
}

/// <summary>Everything a <see cref="AdminMaintenance"/> needs.</summary>
public sealed record AdminMaintenanceOptions(
    IAdminMaintenanceGateway Gateway,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main);

/// <summary>
/// What the scheduling form holds — dates in the given zone's local time.
/// The canonical times crossing the wire are UTC offsets.
/// </summary>
public sealed class MaintenanceScheduleDraft
{
    public const int MessageMaxLength = 280;
    public const int MaxMinutes = 1_440;
    public const string StartFormat = "yyyy-MM-dd HH:mm";

    /// <summary>How far ahead a window may be planned.</summary>
    public static readonly TimeSpan MaxLead = TimeSpan.FromDays(30);

    public string MessagePtBr { get; set; } = "";
    public string MessageEn { get; set; } = "";

    /// <summary>Local time in the zone, <see cref="StartFormat"/>.</summary>
    public string StartsAt { get; set; } = "";

    public string Minutes { get; set; } = "60";

    public static string Format(DateTimeOffset at, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Invariant culture and StartFormat match what Start parses, so a formatted value
        // round-trips.
        return TimeZoneInfo.ConvertTime(at, zone)
            .ToString(StartFormat, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>When the draft's local time is. Null when unreadable.</summary>
    public DateTimeOffset? Start(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // A daylight-saving gap has no such time — say so rather than
        // inventing one; the form shows what did not work.
        if (!DateTime.TryParseExact(
                JsText.Trim(StartsAt), StartFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var local)
            || zone.IsInvalidTime(local))
            return null;
        // For an ambiguous hour when clocks go back, GetUtcOffset gives the zone's standard
        // offset, so the earlier occurrence is not chosen.
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. The accepted range is 1 to 1440
    /// minutes, at most one day.
    /// </summary>
    public int? ExpectedMinutes() =>
        int.TryParse(JsText.Trim(Minutes), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value is > 0 and <= MaxMinutes
            ? value
            : null;

    /// <summary>
    /// Short of these, the window has no local copy and reads
    /// untranslated — the board refuses it rather than guess.
    /// </summary>
    public IReadOnlyList<Msg> Problems(DateTimeOffset now, TimeZoneInfo zone)
    {
        var problems = new List<Msg>();
        var pt = JsText.Trim(MessagePtBr);
        var en = JsText.Trim(MessageEn);
        // Both languages are required. The length check runs only when both are present, so at
        // most one message problem is reported.
        if (pt.Length == 0 || en.Length == 0)
            problems.Add(L.Admin.Maintenance.MessageMissing);
        else if (pt.Length > MessageMaxLength || en.Length > MessageMaxLength)
            problems.Add(L.Admin.Maintenance.MessageTooLong);

        if (Start(zone) is not { } start)
            problems.Add(L.Admin.Maintenance.StartInvalid);
        else if (start < now)
            problems.Add(L.Admin.Maintenance.StartPast);
        else if (start > now + MaxLead)
            problems.Add(L.Admin.Maintenance.StartTooFar);

        if (ExpectedMinutes() is null)
            problems.Add(L.Admin.Maintenance.MinutesInvalid);

        return problems;
    }

    /// <summary>The request — local time becomes the UTC offset an api reads.</summary>
    public MaintenanceSchedule ToSchedule(TimeZoneInfo zone) =>
        new(
            Message: new Bilingual(JsText.Trim(MessageEn), JsText.Trim(MessagePtBr)),
            StartsAt: Start(zone)
                ?? throw new InvalidOperationException("The start is not readable."),
            ExpectedMinutes: ExpectedMinutes()
                ?? throw new InvalidOperationException("The length is not readable."));
}

/// <summary>
/// The maintenance board, held by the admin section.
///
/// <para>
/// Held on the main thread. Disposing it abandons the one up-front read.
/// </para>
/// </summary>
public sealed class AdminMaintenance : IDisposable
{
    private readonly AdminMaintenanceOptions _options;
    private readonly State<MaintenanceView> _view;

    // Every success starts anew: a read still in flight when the
    // operator asks again loses.
    private int _generation;
    private bool _polling;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminMaintenance(AdminMaintenanceOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(MaintenanceView.Idle, null);
        // Signing out takes it all with the other staff boards.
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<MaintenanceView> View => _view;

    /// <summary>
    /// What the operator may do with the boards — the api refuses more;
    /// this only keeps the boards from offering what it would refuse.
    /// </summary>
    public StaffDecision May => _options.Admin.May(StaffPermission.MaintenanceManage, null);
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.MaintenanceManage, May);

    /// <summary>A window worth acting on — one nothing has yet closed.</summary>
    public MaintenanceWindowInfo? OpenWindow =>
        View.Value.Overview?.Windows
            .FirstOrDefault(window => window.State is
                MaintenanceWindowState.Scheduled or MaintenanceWindowState.Started);

    /// <summary>The board's one up-front read.</summary>
    public async Task OpenAsync()
    {
        // Without the permission no read is made and the view stays as it was.
        if (Refusal is not null)
            return;
        // Bumping the generation before the read makes any earlier read in flight lose when it
        // lands.
        var generation = ++_generation;
        _view.Value = _view.Value with { Load = AdminLoad.Loading, Error = null };
        await ReadAsync(generation);
    }

    /// <summary>
    /// The periodic re-read of the live state. A read already in flight
    /// stands.
    /// </summary>
    public async Task PollAsync()
    {
        // Polls only once a first read has succeeded, and never overlaps itself, so a slow api
        // cannot pile up reads.
        if (_view.Value.Load != AdminLoad.Ready || _polling)
            return;
        _polling = true;
        try
        {
            await ReadAsync(_generation);
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>Schedules a window from the draft.</summary>
    public Task ScheduleAsync(MaintenanceScheduleDraft draft, TimeZoneInfo zone,
        HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Throws InvalidOperationException on an unreadable start or length before any request is
        // sent; check Problems first.
        var schedule = draft.ToSchedule(zone);
        return ActAsync(reason => _options.Gateway.ScheduleAsync(schedule, reason, cancel), request);
    }

    public Task StartAsync(Guid id, HeavyActionRequest request, CancellationToken cancel) =>
        ActAsync(reason => _options.Gateway.StartAsync(id, reason, cancel), request);

    public Task EndAsync(Guid id, HeavyActionRequest request, CancellationToken cancel) =>
        ActAsync(reason => _options.Gateway.EndAsync(id, reason, cancel), request);

    public Task CancelAsync(Guid id, HeavyActionRequest request, CancellationToken cancel) =>
        ActAsync(reason => _options.Gateway.CancelAsync(id, reason, cancel), request);

    public Task PauseAsync(HeavyActionRequest request, CancellationToken cancel) =>
        ActAsync(reason => _options.Gateway.PauseAsync(reason, cancel), request);

    public Task ResumeAsync(HeavyActionRequest request, CancellationToken cancel) =>
        ActAsync(reason => _options.Gateway.ResumeAsync(reason, cancel), request);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Unsubscribing keeps Admin from calling Clear on a disposed board.
        _options.Admin.Cleared -= Clear;
        // Cancelling ends the read in flight, which then returns without writing.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Pause asks the reason as the other heavy actions do.
    /// </summary>
    public static HeavyAction PauseAction { get; } = new(true, null, true, false);
    public static HeavyAction ScheduleAction { get; } = new(true, null, true, false);
    public static HeavyAction StartAction { get; } = new(true, null, true, false);
    public static HeavyAction WindowedAction { get; } = new(false, null, true, false);

    // --- core ---

    private async Task ActAsync(
        Func<AdminReason, Task> call, HeavyActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var generation = _generation;
        // The gateway call starts on this line. If it throws, the exception propagates and the
        // board is not re-read.
        await _options.Main.OnMainAsync(call(new AdminReason(
            request.Reason, request.Link, request.TwoFactorCode)));
        // Re-read the board rather than inventing the page's new state.
        await ReadAsync(generation);
    }

    private async Task ReadAsync(int generation)
    {
        if (_disposed)
            return;
        MaintenanceOverview? loaded = null;
        AppError? error = null;
        try
        {
            loaded = await _options.Main.OnMainAsync(_options.Gateway.OverviewAsync(_stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (ApiRequestException hop)
        {
            error = hop.Error;
        }

        // A newer read wins; nothing is written against a cleared operator.
        if (generation != _generation || _disposed)
            return;
        _view.Value = loaded is not null
            ? new MaintenanceView(AdminLoad.Ready, loaded, null)
            : _view.Value with
            {
                Load = _view.Value.Load == AdminLoad.Ready ? AdminLoad.Ready : AdminLoad.Failed,
                Error = error,
            };
    }

    private void Clear()
    {
        // Bumping the generation lets a read in flight at sign-out finish without writing the old
        // operator's overview back.
        _generation++;
        _view.Value = MaintenanceView.Idle;
    }
}
