using AlteTor.Api;
using AlteTor.Api.Companies;
using AlteTor.Core;
using AlteTor.Core.Names;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Companies;

public sealed class CompanyForm : IDisposable
{
    /// <summary>
    /// Pause after the last keystroke before asking the server, so a burst of typing sends one
    /// availability request.
    /// </summary>
    public static readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(400);

    private readonly CompanyFormOptions _options;
    private readonly State<CompanyFormView> _view;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Name and Ticker fields whose local check passed and that still wait for a server answer. The
    /// CEO name is never added.
    /// </summary>
    private readonly HashSet<CompanyField> _pending = [];
    private CancellationTokenSource? _wait;
    /// <summary>
    /// Request key reused by every send of the same content. Any edit clears it, so changed content
    /// gets a new key.
    /// </summary>
    private Guid? _key;
    private bool _disposed;

    public CompanyForm(CompanyFormOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(CompanyFormView.Blank);
    }

    public IReadOnlyState<CompanyFormView> View => _view;

    /// <summary>
    /// Ignored once a company is founded, or when the text is unchanged, so an unchanged value
    /// never restarts the pause.
    /// </summary>
    public void Edit(CompanyField field, string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var view = _view.Value;
        if (view.Founded is not null || text == Text(view, field))
            return;

        _key = null;
        var check = Local(field, text);
        view = field switch
        {
            CompanyField.Name => view with { Name = text, NameCheck = check },
            CompanyField.Ticker => view with { Ticker = text, TickerCheck = check },
            _ => view with { CeoName = text, CeoCheck = check }
        };
        // An error is kept while the view is paused and cleared by any edit otherwise.
        _view.Value = view with { Error = view.Paused ? view.Error : null };
        // The CEO name is only checked locally.
        if (field == CompanyField.CeoName)
            return;

        if (check.State == FieldState.Checking)
            _pending.Add(field);
        else
            _pending.Remove(field);

        // Cancelling the wait below also cancels a check already sent, so the other field must be
        // asked again if it still shows Checking.
        var other = field == CompanyField.Name ? CompanyField.Ticker : CompanyField.Name;
        if (view.Check(other).State == FieldState.Checking)
            _pending.Add(other);

        CancelWait();
        if (_pending.Count > 0)
            WaitThenCheckAsync();
    }

    public async Task<bool> SendAsync()
    {
        var view = _view.Value;
        if (!view.CanSend || _disposed)
            return false;

        // A retry after a failure keeps the same key, so the server can tell it is a repeat of the
        // same request.
        _key ??= _options.NewKey();
        // The fields as sent, kept apart from any edits made while the request is out.
        var sent = view;
        _view.Value = view with { Sending = true, Error = null };

        try
        {
            var founding = await _options.Main.OnMainAsync(
                _options.Gateway.FoundAsync(
                    new CompanyRequest(sent.Name, sent.Ticker, sent.CeoName),
                    _key.Value,
                    _stop.Token));
            // Dispose may have run during the await. Nothing may touch the view or the player
            // company then.
            if (_disposed)
                return false;
            if (founding.Company is { } company)
            {
                _view.Value = _view.Value with { Sending = false, Founded = company };
                _options.Company.Founded(company);
                return true;
            }

            _view.Value = Refused(_view.Value with { Sending = false }, founding.Refusal!);
            return false;
        }
        catch (ApiRequestException failure)
        {
            if (!_disposed)
            {
                _view.Value = _view.Value with { Sending = false, Error = failure.Error };
                // The player already has a company, so reload it to show that one.
                if (failure.Error.Code == "COMPANY_ALREADY_EXISTS")
                    _ = _options.Company.RefreshAsync();
            }
            return false;
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The pending wait is cancelled before _stop is disposed, because its token is linked to
        // _stop.
        CancelWait();
        _stop.Cancel();
        _stop.Dispose();
    }

    public static FieldCheck Local(CompanyField field, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Text that is blank once trimmed is Empty rather than Invalid.
        if (JsText.Trim(text).Length == 0)
            return FieldCheck.Empty;

        IReadOnlyList<NameIssue> issues = field switch
        {
            CompanyField.Name => CompanyNames.NameIssues(text, NameKind.CompanyName),
            CompanyField.Ticker => CompanyNames.TickerIssues(CompanyNames.NormalizeTicker(text)),
            _ => CompanyNames.NameIssues(text, NameKind.Ceo)
        };
        return issues.Count > 0
            ? new FieldCheck(FieldState.Invalid, issues)
            : new FieldCheck(field == CompanyField.CeoName ? FieldState.Available : FieldState.Checking);
    }

    private static string Text(CompanyFormView view, CompanyField field)
        => field switch
        {
            CompanyField.Name => view.Name,
            CompanyField.Ticker => view.Ticker,
            _ => view.CeoName
        };

    private void CancelWait()
    {
        _wait?.Cancel();
        _wait?.Dispose();
        _wait = null;
    }

    private async Task WaitThenCheckAsync()
    {
        if (_disposed)
            return;

        // Linked to _stop, so Dispose also ends the pause and the request.
        var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        _wait = wait;
        try
        {
            await _options.Main.OnMainAsync(Task.Delay(CheckDelay, _options.Time, wait.Token));
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A newer edit replaced this wait. Only the newest wait may ask the server.
        if (!ReferenceEquals(_wait, wait) || _disposed)
            return;

        CompanyFormView view = _view.Value;
        // A null name or ticker means that field is not asked about.
        string? name = _pending.Contains(CompanyField.Name) ? view.Name : null;
        string? ticker = _pending.Contains(CompanyField.Ticker) ? view.Ticker : null;
        _pending.Clear();
        try
        {
            NameAvailability answer = await _options.Main.OnMainAsync(
                _options.Gateway.CheckAsync(name, ticker, wait.Token));
            if (_disposed)
                return;

            Apply(CompanyField.Name, name, answer.Name);
            Apply(CompanyField.Ticker, ticker, answer.Ticker);
        }
        catch (ApiRequestException)
        {
            if (!_disposed)
            {
                // A failed check marks the asked fields Unchecked instead of leaving them
                // Checking.
                Apply(CompanyField.Name, name, null);
                Apply(CompanyField.Ticker, ticker, null);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Apply(CompanyField field, string? asked, FieldAvailability? answer)
    {
        var view = _view.Value;
        // Dropped when the field was not asked or has changed since, so an old answer never marks
        // newer text.
        if (asked is null || Text(view, field) != asked)
            return;

        var check = answer switch
        {
            { Status: Availability.Available } => new FieldCheck(FieldState.Available),
            { Status: Availability.Taken } => new FieldCheck(FieldState.Taken),
            { Status: Availability.Reserved } => new FieldCheck(FieldState.Reserved, FreeAt: answer.FreeAt),
            { Status: Availability.Invalid } => new FieldCheck(
                FieldState.Invalid,
                answer.Issues.Count > 0 ? answer.Issues : [NameIssue.Offensive]),
            _ => new FieldCheck(FieldState.Unchecked)
        };
        _view.Value = field switch
        {
            CompanyField.Name => view with { NameCheck = check },
            CompanyField.Ticker => view with { TickerCheck = check },
            _ => view
        };
    }

    private static CompanyFormView Refused(CompanyFormView view, CompanyRefusal refusal)
    {
        view = view with { Error = refusal.Error };
        FieldCheck TypedCheck(CompanyField field, FieldCheck current)
            => refusal.Issues(field) is { Count: > 0 } issues
                ? new FieldCheck(FieldState.Invalid, issues)
                : current;

        FieldCheck? reserved = refusal.FreeAt is { } freeAt
            ? new(FieldState.Reserved, FreeAt: freeAt)
            : new(FieldState.Taken);
        // A refusal for a taken name or ticker marks only that field. It is Reserved when the
        // server gives a time it frees, otherwise Taken.
        if (refusal.Error.Code == "COMPANY_NAME_TAKEN")
            return view with { NameCheck = reserved };
        if (refusal.Error.Code == "COMPANY_TICKER_TAKEN")
            return view with { TickerCheck = reserved };

        // Other refusals mark each field the server listed issues for and leave the rest as they
        // were.
        return view with
        {
            NameCheck = TypedCheck(CompanyField.Name, view.NameCheck),
            TickerCheck = TypedCheck(CompanyField.Ticker, view.TickerCheck),
            CeoCheck = TypedCheck(CompanyField.CeoName, view.CeoCheck)
        };
    }
}
