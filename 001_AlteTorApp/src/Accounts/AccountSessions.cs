using System.Collections.Generic;
using System.Linq;
using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Accounts;

/// <summary>
/// The account's signed-in sessions: listing them, ending one, and ending them
/// all. Everything is forgotten when the session ends.
/// </summary>
public sealed class AccountSessions : IDisposable
{
    private readonly ClientSession _session;
    private readonly IAccountGateway _gateway;
    private readonly IMainThread _main;
    private readonly State<IReadOnlyList<AccountSession>?> _list;
    private readonly State<AppError?> _error;
    private readonly State<bool> _busy;
    private readonly CancellationTokenSource _stop = new();

    public AccountSessions(ClientSession session, IAccountGateway gateway, Reactor reactor, IMainThread main)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(reactor);
        ArgumentNullException.ThrowIfNull(main);
        _session = session;
        _gateway = gateway;
        _main = main;

        _list = reactor.State<IReadOnlyList<AccountSession>?>(null);
        _error = reactor.State<AppError?>(null);
        _busy = reactor.State(false);

        // Dispose detaches this handler again.
        session.Ended += OnSessionEnded;
    }

    /// <summary>The sessions last read, or null before the first read.</summary>
    public IReadOnlyState<IReadOnlyList<AccountSession>?> List => _list;

    /// <summary>Why the last read failed, if it did.</summary>
    public IReadOnlyState<AppError?> Error => _error;

    /// <summary>True while a request is in flight.</summary>
    public IReadOnlyState<bool> Busy => _busy;

    /// <summary>Read the list of sessions again.</summary>
    public async Task LoadAsync()
    {
        _busy.Value = true;
        try
        {
            _list.Value = await MainThreadHop.OnMainAsync(_main, _gateway.ListSessionsAsync(_stop.Token));
            // The error is cleared only on success. A failed read keeps the previous list on
            // screen beside the error.
            _error.Value = null;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _error.Value = Failure(error);
        }
        finally
        {
            _busy.Value = false;
        }
    }

    /// <summary>
    /// End one other session and read the list again. The current session is
    /// ended by signing out instead.
    /// </summary>
    public async Task<AppError?> EndAsync(Guid id)
    {
        // If the list is unread or lacks the id, target is null and the request goes ahead; only a
        // listed current session is refused.
        var target = _list.Value?.FirstOrDefault(session => session.Id == id);
        if (target is { Current: true })
            throw new InvalidOperationException("This session ends by signing out.");

        try
        {
            _busy.Value = true;
            await MainThreadHop.OnMainAsync(_main, _gateway.EndSessionAsync(id, _stop.Token));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Busy is reset here only on failure. On success LoadAsync keeps it true and its
            // finally clears it, so it never drops between the two requests.
            _busy.Value = false;
            return Failure(error);
        }

        // A failed reload lands in Error, not in this result, so the end itself still reports
        // success.
        await LoadAsync();
        return null;
    }

    /// <summary>End every session, this one included, and sign out.</summary>
    public async Task<AppError?> EndAllAsync()
    {
        try
        {
            _busy.Value = true;
            await MainThreadHop.OnMainAsync(_main, _gateway.EndAllSessionsAsync(_stop.Token));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return Failure(error);
        }
        finally
        {
            // This runs even when the catch returns, so a failure never leaves the screen busy.
            _busy.Value = false;
        }

        // Every session, this one included, is gone server-side, so the list is dropped before
        // signing out.
        _list.Value = null;
        await _session.LogoutAsync();
        return null;
    }

    public void Dispose()
    {
        _session.Ended -= OnSessionEnded;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void OnSessionEnded(SessionEnd end)
    {
        // Busy is left alone; any request in flight clears it when it finishes.
        _list.Value = null;
        _error.Value = null;
    }

    private static AppError Failure(Exception error) =>
        error is ApiRequestException failure
            ? failure.Error
            : new AppError("UNKNOWN", HttpStatus: null, error.GetType().Name);
}
