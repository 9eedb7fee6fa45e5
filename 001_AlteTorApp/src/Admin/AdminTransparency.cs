using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>
/// Monthly Transparency per <c>specs/11-admin.md</c> §2.3 and §3.4. Only a DRAFT is
/// edited; a PUBLISHED summary never is.
/// </summary>
public sealed class AdminTransparency : IDisposable
{
    /// <summary>
    /// The most characters each language's text may hold; the form blocks the publish
    /// above it (§3.4).
    /// </summary>
    public const int TextMaxLength = 4000;

    private readonly AdminTransparencyOptions _options;
    private readonly State<TransparencyView> _view;
    /// <summary>
    /// Bumped by OpenAsync and Clear; each await compares it with the value it captured and drops a
    /// result that arrived after a newer open or a clear.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminTransparency(AdminTransparencyOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(TransparencyView.Idle);
        // A clear resets the view to idle; Dispose unsubscribes.
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<TransparencyView> View { get => _view; }

    /// <summary><see cref="StaffPermission.TransparencyPublish"/>: managing is Owner-only (§1.4).</summary>
    public StaffDecision May => _options.Admin.May(StaffPermission.TransparencyPublish);

    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.TransparencyPublish, May);

    /// <summary>
    /// The newest draft still awaiting its write-up, which is what the alert counts as one (§2.3).
    /// </summary>
    public MonthlySummary? Waiting => _view.Value.Summaries.LastOrDefault(one => one.Status == SummaryStatus.Draft);
    public bool Alert => Refusal is null && Waiting is not null;

    /// <summary>
    /// The text checks <see cref="PublishAsync"/> refuses a publish over (§3.4). A draft needs
    /// both languages so the report is complete in either, and neither may run past
    /// <see cref="TextMaxLength"/>.
    /// </summary>
    public static IReadOnlyList<Msg> PublishProblems(string? en, string? ptBr)
    {
        List<Msg> problems = [];
        if (Written(en) is null || Written(ptBr) is null) problems.Add(L.Admin.Transparency.MissingText);
        // Length counts the text as typed, surrounding whitespace included; a null side counts as
        // zero.
        if ((en?.Length ?? 0) > TextMaxLength || (ptBr?.Length ?? 0) > TextMaxLength) problems.Add(L.Admin.Transparency.TextTooLong(TextMaxLength));
        return problems;
    }

    /// <summary>
    /// The amount in the unit its item uses: tonnes when the unit is "t", plain units otherwise.
    /// </summary>
    public static Msg AmountText(SummaryItem item, long quanta)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Multiplied in decimal before converting, so a quantum of 0.001 stays exact: 2500 quanta
        // give 2.5.
        double each = (double)(quanta * (decimal)item.Quantum);
        return item.Unit == "t" ? L.Admin.Transparency.AmountTonnes(each) : L.Admin.Transparency.AmountUnits(each);
    }

    /// <summary>
    /// Defaults: reversible, no link required, step-up code asked.
    /// </summary>
    public static HeavyAction PublishAction { get; } = new();

    /// <summary>
    /// Runs a request and hands back either its value or the error the tab shows. A request
    /// cancelled because the tab was disposed ends quietly rather than surfacing as an error.
    /// </summary>
    /// <remarks>
    /// The table-specific errors (unknown month, unknown item, a second draft) still surface:
    /// those are the server refusing work the tab meant.
    /// </remarks>
    private async Task<(T? Value, AppError? Error)> AttemptAsync<T>(Task<T> call) where T : class
    {
        try
        {
            T value = await MainThreadHop.OnMainAsync(_options.Main, call);
            return (value, null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // Only a cancellation after Dispose is swallowed; any other cancellation or exception
            // reaches the caller.
            return (null, null);
        }
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }

    /// <summary>
    /// Opening the tab lists the months, then keeps the selected month when it is still listed,
    /// or else selects the open draft, or else the first month. A listing failure keeps the tab
    /// and offers again, the same as every other panel.
    /// </summary>
    public async Task OpenAsync()
    {
        int generation = ++_generation;
        // A refused viewer gets an empty, ready view and no request is sent.
        if (Refusal is not null) { _view.Value = TransparencyView.Idle with { Load = AdminLoad.Ready }; return; }
        _view.Value = _view.Value with { Load = AdminLoad.Loading, Saving = false, Error = null };
        (IReadOnlyList<MonthlySummary>? listed, AppError? error) = await AttemptAsync(_options.Gateway.MonthsAsync(_stop.Token));
        if (generation != _generation || _disposed) return;
        if (listed is null) { _view.Value = _view.Value with { Load = AdminLoad.Failed, Error = error }; return; }
        // Keeps the selection if still listed, else the newest draft, else the first month; null
        // on an empty list.
        string? selected = listed.Any(one => one.Month == _view.Value.Selected)
            ? _view.Value.Selected
            : (listed.LastOrDefault(one => one.Status == SummaryStatus.Draft) ?? listed.FirstOrDefault())?.Month;
        _view.Value = _view.Value with { Load = AdminLoad.Ready, Summaries = listed, Selected = selected };
    }

    public void Select(string month)
    {
        if (_view.Value.Summaries.Any(one => one.Month == month)) _view.Value = _view.Value with { Selected = month };
    }

    /// <summary>
    /// Saving the write-up on its own, for keeping a draft in hand over several sittings.
    /// Reasons are <i>not</i> demanded here because nothing reversible has changed yet, and
    /// per §3.1 the reason belongs on a reversing action.
    /// </summary>
    public async Task<AppError?> SaveTextAsync(string? en, string? ptBr)
    {
        MonthlySummary? current = _view.Value.Current;
        // Returns null without a request when no draft is selected or a save is running, the same
        // as a success.
        if (current is null || current.Status != SummaryStatus.Draft || _view.Value.Saving) return null;
        int generation = _generation;
        _view.Value = _view.Value with { Saving = true, Error = null };
        (MonthlySummary? saved, AppError? error) = await AttemptAsync(_options.Gateway.TextAsync(current.Month, Written(en), Written(ptBr), _stop.Token));
        // The error still reaches the caller though the view is left alone.
        if (generation != _generation || _disposed) return error;
        _view.Value = saved is not null
            ? _view.Value with { Saving = false, Summaries = Replaced(saved) }
            : _view.Value with { Saving = false, Error = error };
        return error;
    }

    /// <summary>
    /// Writes the pending text first when it differs from what is saved, then publishes, so
    /// one confirmation speaks for both calls. The reason, link and step-up code are forwarded
    /// with the publish.
    /// </summary>
    public async Task PublishAsync(string? en, string? ptBr, HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(request);
        MonthlySummary? current = _view.Value.Current;
        // Unlike SaveTextAsync, these refusals throw, and request failures propagate instead of
        // landing in the view.
        if (current is null || current.Status != SummaryStatus.Draft) throw new InvalidOperationException("No draft is open.");
        if (PublishProblems(en, ptBr).Count > 0) throw new InvalidOperationException("The summary's text cannot be published.");
        int generation = _generation;
        string? textEn = Written(en), textPtBr = Written(ptBr);
        // Both sides pass through Written first, so blank text compares as null and an unchanged
        // draft skips the text call.
        if (textEn != current.TextEn || textPtBr != current.TextPtBr)
        {
            MonthlySummary saved = await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.TextAsync(current.Month, textEn, textPtBr, cancel));
            // A clear or disposal after the text is saved stops before publishing.
            if (generation != _generation || _disposed) return;
            _view.Value = _view.Value with { Summaries = Replaced(saved) };
        }
        MonthlySummary published = await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.PublishAsync(current.Month, new AdminReason(request.Reason, request.Link, request.TwoFactorCode), cancel));
        if (generation != _generation || _disposed) return;
        _view.Value = _view.Value with { Summaries = Replaced(published) };
    }

    public void Dispose()
    {
        // Set before cancelling so the catch filter in AttemptAsync sees it.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        // Ends listings and saves in flight; a publish runs on the caller's token instead.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Text that trims to nothing becomes null; other text is kept untrimmed.
    /// </summary>
    private static string? Written(string? text) => text is not null && JsText.Trim(text).Length > 0 ? text : null;

    /// <summary>
    /// Replaces the entry with the same month; a month not listed is not added.
    /// </summary>
    private IReadOnlyList<MonthlySummary> Replaced(MonthlySummary summary) =>
        [.._view.Value.Summaries.Select(one => one.Month == summary.Month ? summary : one)];

    private void Clear()
    {
        _generation++;
        _view.Value = TransparencyView.Idle;
    }
}
