using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// The team's feedback inbox. Opening it takes the first page; from then on, while the control is
/// visible and the poll is due, a fresh first page is asked for and merged into the list.
///
/// New lines are taken only from the first page: merging a wider window would either clear a
/// "Load more" the admin chose, or keep pulling pages they never asked for.
/// </summary>
public sealed class TeamInbox : IDisposable
{
    public const string LogCategory = "admin.feedback";

    private readonly IAdminFeedbackGateway _gateway;
    private readonly IMainThread _main;
    private readonly ClientLog _log;
    private readonly TimeProvider _time;
    private readonly State<InboxView> _view;
    private readonly State<CaseView> _case;
    private readonly State<IReadOnlyList<ReplyTemplate>> _templates;
    private readonly InboxList _list = new();
    private readonly InboxPoll _poll = new();
    private CancellationTokenSource _stop = new();
    private int _generation;
    private int _caseGeneration;

    public TeamInbox(
        IAdminFeedbackGateway gateway,
        Reactor reactor,
        IMainThread main,
        TimeProvider time,
        ClientLog log)
    {
        // The reactor is only needed to create the states below and is not kept.
        ArgumentNullException.ThrowIfNull(reactor);
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _view = reactor.State(InboxView.Idle);
        _case = reactor.State(CaseView.None);
        _templates = reactor.State<IReadOnlyList<ReplyTemplate>>(Array.Empty<ReplyTemplate>());
    }

    public IReadOnlyState<InboxView> View => _view;

    public IReadOnlyState<CaseView> Case => _case;

    public IReadOnlyState<IReadOnlyList<ReplyTemplate>> Templates => _templates;

    /// <summary>
    /// Entering the Inbox: the first page of the current filter, and the reply templates.
    /// </summary>
    public Task OpenAsync() => Task.WhenAll(ShowAsync(_view.Value.Filter), LoadTemplatesAsync());

    public Task FilterAsync(InboxFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        return ShowAsync(filter);
    }

    /// <summary>
    /// Appends the next page. Nothing is asked while the list is not ready, or once the datasource
    /// gave no cursor for anything older.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        if (_view.Value.Load != InboxLoad.Ready || _list.Cursor is not { } cursor)
        {
            return;
        }

        // Captured without bumping, so a filter change or Clear during the wait drops this page
        // instead of appending it to the wrong list.
        var generation = _generation;
        var (page, error) = await CallAsync(token => _gateway.ListAsync(_view.Value.Filter.Query(), cursor, token));

        if (generation != _generation)
        {
            return;
        }

        if (page is not null)
        {
            _list.Append(page);
        }

        Publish(error);
    }

    /// <summary>
    /// What the control asks every few seconds. When the list is ready and the poll says a visible
    /// control is due, a fresh first page is asked for and published only if the list takes it.
    /// </summary>
    public async Task TickAsync(bool visible)
    {
        var now = _time.GetUtcNow();
        if (_view.Value.Load != InboxLoad.Ready || !_poll.Due(visible, now))
        {
            return;
        }

        // Marked as asked before the call, so ticks that arrive during a slow answer are not due
        // again.
        _poll.Asked(now);
        _poll.Asking = true;
        var generation = _generation;
        try
        {
            // A failed poll is not shown: the list stays as it was and the error is dropped.
            var (page, _) = await CallAsync(
                token => _gateway.ListAsync(_view.Value.Filter.Query(), null, token));

            // Published only when the list reports it took something, so an unchanged first page
            // does not replace the view.
            if (generation == _generation && page is not null && _list.Refresh(page))
            {
                Publish(error: null);
            }
        }
        finally
        {
            // Reset in finally so a throwing call cannot leave the poll marked as asking.
            _poll.Asking = false;
        }
    }

    /// <summary>
    /// Opens a case: reads it, starts a draft from it and updates its row in the list. A later
    /// selection wins over an earlier one still in flight.
    /// </summary>
    public async Task SelectAsync(Guid id)
    {
        // Set before the wait, together with the new Id below, so answers of ChangeAsync or issue
        // calls for the previous case see the Id change and are dropped.
        var generation = ++_caseGeneration;
        _case.Value = CaseView.None with { Id = id, Busy = true };

        var (loaded, error) = await CallAsync(token => _gateway.GetAsync(id, token));
        if (generation != _caseGeneration)
        {
            return;
        }

        _case.Value = loaded is not null
            ? new CaseView(id, loaded, TriageDraft.Of(loaded.Feedback), null, false, null)
            : _case.Value with { Busy = false, Error = error };

        if (loaded is not null)
        {
            Replace(loaded.Feedback);
        }
    }

    /// <summary>Records an edit of the draft of the open case.</summary>
    public void Edit(TriageDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // An edit for a case that is no longer open is dropped.
        if (_case.Value.Id == draft.Id)
        {
            _case.Value = _case.Value with { Draft = draft };
        }
    }

    /// <summary>Saves the draft. Nothing is sent when it holds no change or still has issues.</summary>
    public Task<bool> TriageAsync()
    {
        var draft = _case.Value.Draft;
        // A null draft or a draft with no change both end here without a call.
        if (draft?.Change() is not { } change || draft.Issues().Count > 0)
        {
            return Task.FromResult(false);
        }

        return ChangeAsync(token => _gateway.TriageAsync(draft.Id, change, token));
    }

    public Task<bool> ReplyAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (_case.Value.Id is not { } id || !ReplyComposer.CanSend(text))
        {
            return Task.FromResult(false);
        }

        // The text sent is trimmed; the check above runs on the untrimmed text.
        return ChangeAsync(token => _gateway.ReplyAsync(id, text.Trim(), token));
    }

    /// <summary>
    /// Asks for a proposed issue for the open case, without creating it.
    /// </summary>
    public async Task PreviewIssueAsync()
    {
        // Busy guards against a second request while one is in flight.
        if (_case.Value.Id is not { } id || _case.Value.Busy)
        {
            return;
        }

        _case.Value = _case.Value with { Busy = true, Error = null };
        var (answer, error) = await CallAsync(
            token => _gateway.RequestIssueAsync(id, true, null, null, token));

        // Compared by Id, not by generation: a reload of the same case does not discard this
        // answer.
        if (_case.Value.Id != id)
        {
            return;
        }

        _case.Value = _case.Value with
        {
            Busy = false,
            Error = error,
            Issue = answer is null ? null : IssueEdit.Of(answer),
        };
    }

    /// <summary>Edits the proposed issue. Nothing is created at this stage — see <see cref="CreateIssueAsync"/>.</summary>
    public void EditIssue(IssueEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        _case.Value = _case.Value with { Issue = edit };
    }

    public void CancelIssue() => _case.Value = _case.Value with { Issue = null };

    /// <summary>
    /// Files the edited title and body as an issue for the open case. The edited text is what is
    /// sent, because what was proposed is only a starting point.
    /// </summary>
    public async Task<bool> CreateIssueAsync()
    {
        if (_case.Value is not { Id: { } id, Issue: { } edit } || !edit.CanCreate || _case.Value.Busy)
        {
            return false;
        }

        _case.Value = _case.Value with { Busy = true, Error = null };
        var (title, body) = edit.Edits();
        var (answer, error) = await CallAsync(
            token => _gateway.RequestIssueAsync(id, false, title, body, token));

        if (_case.Value.Id != id || _case.Value.Case is null)
        {
            return false;
        }

        if (answer is null)
        {
            _case.Value = _case.Value with { Busy = false, Error = error };
            return false;
        }

        _case.Value = _case.Value with
        {
            Busy = false,
            Issue = null,
            Case = _case.Value.Case with { Issue = answer.Request },
        };
        return true;
    }

    /// <summary>Re-reads the open case.</summary>
    public Task ReloadAsync() =>
        _case.Value.Id is { } id ? SelectAsync(id) : Task.CompletedTask;

    public async Task LoadTemplatesAsync()
    {
        var (templates, _) = await CallAsync(token => _gateway.ListTemplatesAsync(token));
        if (templates is not null)
        {
            _templates.Value = templates;
        }
    }

    /// <summary>One image of the open case, or null if it failed.</summary>
    public async Task<byte[]?> ImageAsync(int position)
    {
        if (_case.Value.Id is not { } id)
        {
            return null;
        }

        var (bytes, _) = await CallAsync(token => _gateway.GetImageAsync(id, position, token));
        return bytes;
    }

    /// <summary>
    /// Saves a template and keeps it in the list here, so the menu reflects it without a refetch —
    /// as <see cref="ChangeAsync"/> does for the case it belongs to.
    /// </summary>
    public async Task<bool> SaveTemplateAsync(ReplyTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        var (saved, _) = await CallAsync(token => _gateway.SaveTemplateAsync(template, token));
        if (saved is null)
        {
            return false;
        }

        // The old copy, matched by Id, is removed before the saved one is added, so a save never
        // doubles a template. Sorting is ordinal on the "en" title, a missing one counting as "":
        // "Zebra" sorts before "apple", and untitled ones come first.
        _templates.Value = _templates.Value
            .Where(kept => kept.Id != saved.Id)
            .Append(saved)
            .OrderBy(kept => kept.Title.GetValueOrDefault("en", ""), StringComparer.Ordinal)
            .ToArray();
        return true;
    }

    public async Task<bool> DeleteTemplateAsync(Guid id)
    {
        // The lambda yields true only when the delete returned; any failure gives default(bool),
        // which is false.
        var (done, _) = await CallAsync(async token =>
        {
            await _gateway.DeleteTemplateAsync(id, token);
            return true;
        });
        if (!done)
        {
            return false;
        }

        _templates.Value = _templates.Value.Where(kept => kept.Id != id).ToArray();
        return true;
    }

    public void Clear()
    {
        // Cancelling ends every call in flight, and bumping both generations makes their late
        // answers drop out, even those that arrive despite the cancellation.
        _stop.Cancel();
        _stop.Dispose();
        _stop = new CancellationTokenSource();
        _generation++;
        _caseGeneration++;
        // An empty page with no cursor, so LoadMoreAsync finds nothing to ask for until a first
        // page is shown again.
        _list.Show(new TeamFeedbackPage(Array.Empty<TeamFeedbackLine>(), null));
        _view.Value = InboxView.Idle;
        _case.Value = CaseView.None;
        _templates.Value = Array.Empty<ReplyTemplate>();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    private async Task ShowAsync(InboxFilter filter)
    {
        // Each new first page starts a generation; a page, poll or Load more started under an
        // older one is discarded when it returns.
        var generation = ++_generation;
        _view.Value = _view.Value with { Load = InboxLoad.Loading, Filter = filter, Error = null };

        var (page, error) = await CallAsync(token => _gateway.ListAsync(filter.Query(), null, token));
        if (generation != _generation)
        {
            return;
        }

        if (page is null)
        {
            _view.Value = _view.Value with { Load = InboxLoad.Failed, Error = error };
            return;
        }

        _list.Show(page);
        // The poll counts from this first page, so it is not due right after opening.
        _poll.Asked(_time.GetUtcNow());
        Publish(error: null);
    }

    private async Task<bool> ChangeAsync(Func<CancellationToken, Task<TeamFeedback>> call)
    {
        var id = _case.Value.Id;
        _case.Value = _case.Value with { Busy = true, Error = null };
        var (feedback, error) = await CallAsync(call);

        if (_case.Value.Id != id || _case.Value.Case is null)
        {
            // The Inbox moved to another case while this was in flight, or is still re-reading
            // this one: the case shown now does not take the old answer.
            return false;
        }

        if (feedback is null)
        {
            _case.Value = _case.Value with { Busy = false, Error = error };
            return false;
        }

        _case.Value = _case.Value with
        {
            Busy = false,
            Case = _case.Value.Case with { Feedback = feedback },
            Draft = TriageDraft.Of(feedback),
        };
        // Done after the case is updated, so the list row shows the same status, tags and assignee
        // as the open case.
        Replace(feedback);
        return true;
    }

    /// <summary>
    /// The one row the change was made to is replaced in place, where it already is. A row that is
    /// not shown is left out.
    /// </summary>
    private void Replace(TeamFeedback feedback)
    {
        // Only the published lines are searched; a case not on any loaded page is not added.
        if (_view.Value.Lines.FirstOrDefault(line => line.Id == feedback.Id) is not { } line)
        {
            return;
        }

        var updated = line with
        {
            Status = feedback.Status,
            Tags = feedback.Tags,
            AssigneeId = feedback.AssigneeId,
            // Once the case has been worked on, its comments count as read.
            UnreadComments = 0,
            UpdatedAt = feedback.UpdatedAt,
        };

        // The list is patched too, so the next publish, after Load more or a poll, keeps the row.
        _list.Replace(updated);
        _view.Value = _view.Value with
        {
            Lines = _view.Value.Lines
                .Select(shown => shown.Id == line.Id ? updated : shown)
                .ToArray(),
        };
    }

    private void Publish(AppError? error) => _view.Value = _view.Value with
    {
        Load = InboxLoad.Ready,
        Lines = _list.Lines.ToArray(),
        HasMore = _list.HasMore,
        Error = error,
    };

    private async Task<(T? Value, AppError? Error)> CallAsync<T>(Func<CancellationToken, Task<T>> call)
    {
        try
        {
            // The token is read when the call starts, so calls after Clear use the new source.
            return (await MainThreadHop.OnMainAsync(_main, call(_stop.Token)), null);
        }
        catch (OperationCanceledException)
        {
            // A cancelled call gives neither value nor error; callers see a null value and change
            // nothing, or are already stale.
            return (default, null);
        }
        catch (ApiRequestException exception)
        {
            // API failures are expected answers and are logged at Info with their code; anything
            // else is logged at Error and shown as UNKNOWN.
            _log.Info(LogCategory, "A call of the team's inbox failed.",
                new LogField("code", exception.Error.Code));
            return (default, exception.Error);
        }
        catch (Exception exception)
        {
            _log.Error(LogCategory, "A call of the team's inbox failed.", exception);
            return (default, new AppError("UNKNOWN"));
        }
    }
}
