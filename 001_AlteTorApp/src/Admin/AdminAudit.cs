using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin;

/// <summary>
/// The collaborators an <see cref="AdminAudit"/> needs.
/// </summary>
/// <param name="Gateway">The audit transport.</param>
/// <param name="Admin">The session's admin flag, watched to clear a stale grant.</param>
/// <param name="Reactor">Publishes the view on the UI thread.</param>
/// <param name="Main">Keeps gateway continuations off the sender thread.</param>
public sealed record AdminAuditOptions(
    IAdminAuditGateway Gateway,
    AdminMode Admin,
    AlteTor.Core.Reactive.Reactor Reactor,
    IMainThread Main);

/// <summary>
/// How the Admin Console's audit page behaves: paging, polling and export.
/// </summary>
/// <remarks>
/// <para>
/// Everything here runs on the UI thread and publishes through a
/// <see cref="State{T}"/>, so a view binds to <see cref="View"/> and re-renders
/// without marshalling, while gateway continuations are hopped back with
/// <see cref="MainThreadHop"/> first.
/// </para>
/// <para>
/// A poll asks for the rows newer than the first loaded id, so anything already
/// loaded can be told apart from the new rows by id alone.
/// </para>
/// </remarks>
public sealed partial class AdminAudit : System.IDisposable
{
    /// <summary>How many entries one page asks for.</summary>
    public const int PageSize = 50;

    private readonly AdminAuditOptions _options;
    private readonly State<AuditView> _view;
    private readonly CancellationTokenSource _stop = new();
    private int _generation;
    private bool _polling;
    private bool _disposed;

    /// <summary>
    /// Constructs the screen logic and reacts to the admin flag clearing.
    /// </summary>
    public AdminAudit(AdminAuditOptions options)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
        _view = options.Reactor.State(AuditView.Idle);
        // The admin flag is a live product state: if it clears, whatever audit
        // window was already open must close with it.
        options.Admin.Cleared += Clear;
    }

    /// <summary>
    /// The page's state. Bind and render; always read from the UI thread.
    /// </summary>
    public IReadOnlyState<AuditView> View => _view;

    /// <summary>
    /// Loads the first page with the filter currently on the view.
    /// </summary>
    public Task OpenAsync() => ApplyAsync(_view.Value.Filter);

    /// <summary>
    /// Looks for rows newer than anything loaded, and merges them in.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A no-op unless the page is ready and no other poll is in flight. With
    /// nothing loaded yet, the first page is loaded instead. When more new rows
    /// arrived than one page holds, the page is reloaded from the top; otherwise
    /// the rows not already held are put in front of the loaded ones.
    /// </para>
    /// <para>
    /// A filter change or reload that lands mid-poll shifts the generation,
    /// which silently discards this page. That is always safe (the worst case
    /// is a poll missing one cycle) so the check stays simple.
    /// </para>
    /// </remarks>
    public async Task PollAsync()
    {
        AuditView view = _view.Value;
        if (view.Load != AdminLoad.Ready || _polling)
        {
            return;
        }

        // With no rows there is no id to ask after, so a full first-page load stands in for the
        // poll.
        if (view.Entries.Count == 0)
        {
            await ApplyAsync(view.Filter);
            return;
        }

        // The generation is captured before the await, so a Clear that lands meanwhile makes this
        // page be discarded below.
        int generation = _generation;
        _polling = true;
        (AuditPage? page, AppError? _) = await AttemptAsync(_options.Gateway.EntriesAsync(
            view.Filter, before: null, after: view.Entries[0].Id, PageSize, _stop.Token));
        // This is reset before the discard checks, so a dropped page still lets the next poll run.
        _polling = false;
        if (page is null || generation != _generation || _disposed)
        {
            return;
        }

        if (page.NextBefore is not null)
        {
            // More new rows than one page holds: restart at the top.
            await ApplyAsync(view.Filter);
            return;
        }

        // This reads the live view after the await, not the earlier snapshot, and drops ids
        // already held so the merge never duplicates a row.
        var known = _view.Value.Entries.Select(entry => entry.Id).ToHashSet();
        var fresh = page.Entries.Where(entry => !known.Contains(entry.Id)).ToList();
        if (fresh.Count == 0)
        {
            return;
        }

        _view.Value = _view.Value with
        {
            Entries = [.. fresh, .. _view.Value.Entries],
        };
    }

    /// <summary>
    /// Exports the entries matching the current filter.
    /// </summary>
    /// <remarks>
    /// Returns null while another export is running, after disposal, or when the
    /// export failed; a failure is published on the view.
    /// </remarks>
    public async Task<AuditExportFile?> ExportAsync()
    {
        AuditView view = _view.Value;
        if (view.Exporting)
        {
            return null;
        }

        int generation = _generation;
        // This clears any earlier failure so that only this export's outcome shows.
        _view.Value = view with { Exporting = true, Error = null };

        (AuditExportFile? file, AppError? failure) = await AttemptAsync(
            _options.Gateway.ExportAsync(view.Filter, _stop.Token));
        if (_disposed)
        {
            return null;
        }

        // If the view was cleared mid-export, it stays Idle rather than gaining a stale Exporting
        // or Error value.
        if (generation == _generation)
        {
            _view.Value = _view.Value with { Exporting = false, Error = failure };
        }

        return file;
    }

    /// <summary>
    /// Stops listening to the admin flag and cancels whatever is in flight.
    /// </summary>
    public void Dispose()
    {
        // This is set before cancelling so that the cancellation filter in AttemptAsync sees
        // disposal and turns the cancellation into a null result.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        // Bumping the generation makes any in-flight poll or export ignore its result.
        _generation++;
        _view.Value = AuditView.Idle;
    }

    private async Task<(T?, AppError?)> AttemptAsync<T>(Task<T> call)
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
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
