using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Accounts;

/// <summary>
/// Requesting and, for someone within the window, cancelling account deletion.
/// <see cref="Offered"/> and <see cref="EffectiveAt"/> are answered entirely
/// from the session's account.
/// </summary>
public sealed class AccountDeletion : IDisposable
{
    private readonly AccountDeletionOptions _options;
    private readonly State<bool> _cancelling;
    private readonly CancellationTokenSource _stop = new();

    public AccountDeletion(AccountDeletionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // Both computed states read the session's account, so they follow it without a reload
        // here. A null account matches no property pattern, so Offered is false when signed out as
        // well as for staff.
        _cancelling = options.Reactor.State(false);

        EffectiveAt = options.Reactor.Computed(() => options.Session.Account.Value?.DeletionEffectiveAt);
        Offered = options.Reactor.Computed(() => options.Session.Account.Value is { IsStaff: false });
    }

    /// <summary>When a pending request becomes final; absent for everyone else.</summary>
    public IReadOnlyState<DateTimeOffset?> EffectiveAt { get; }

    /// <summary>
    /// Whether to offer requesting deletion at all. Staff accounts get no button.
    /// </summary>
    public IReadOnlyState<bool> Offered { get; }

    /// <summary>True while the cancellation request is in flight.</summary>
    public IReadOnlyState<bool> Cancelling => _cancelling;

    /// <summary>
    /// Whether <paramref name="typed"/> is the word, trimmed and case-sensitive.
    /// An empty word confirms nothing.
    /// </summary>
    public static bool Confirms(string typed, string word) =>
        word.Length > 0 && string.Equals(typed.Trim(), word, StringComparison.Ordinal);

    /// <summary>Open the deletion form over the current form.</summary>
    public void Open() => _options.Security.OpenValueAction(AccountForm.Deletion);

    /// <summary>
    /// Request deletion. On success the session learns the new state and the
    /// form closes.
    /// </summary>
    public async Task<AppError?> RequestAsync(string password, string code)
    {
        try
        {
            // Only the code is trimmed; the password is sent exactly as typed.
            var effectiveAt = await MainThreadHop.OnMainAsync(_options.Main, _options.Account
                .RequestDeletionAsync(password, code.Trim(), _stop.Token));
            // The session learns the date before the form closes, so the page under it already
            // shows the pending request.
            _options.Session.DeletionRequested(effectiveAt);
            _options.Security.Close();
            return null;
        }
        catch (ApiRequestException failure)
        {
            // Marking two-factor off first is what makes OpenValueAction send the person to the
            // two-factor form instead of reopening deletion. The error is still returned so the
            // caller can say why.
            if (failure.Error.Code == "TOTP_ENROLMENT_REQUIRED")
            {
                _options.Session.TwoFactorTurnedOff();
                _options.Security.OpenValueAction(AccountForm.Deletion);
            }
            else if (failure.Error.Code == "ACCOUNT_DELETION_PENDING")
            {
                // Our view of the account was stale — a request already exists.
                // Read again so the page says which day it is.
                await ReloadAsync();
                _options.Security.Close();
            }
            return failure.Error;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _options.Log.Error(AccountSecurity.LogCategory, "Deleting the account failed unexpectedly.", error);
            return new AppError("UNKNOWN", HttpStatus: null, error.GetType().Name);
        }
    }

    /// <summary>
    /// Cancel a pending request. Returns the failure, or null once it has been
    /// cancelled.
    /// </summary>
    public async Task<AppError?> CancelAsync()
    {
        // The finally clears this on every exit, including cancellation.
        _cancelling.Value = true;
        try
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.Account
                .CancelDeletionAsync(_stop.Token));

            // The server has cleared the request but the session still holds the old date;
            // reloading is what clears EffectiveAt. A failed reload is only logged, so this still
            // returns null.
            await ReloadAsync();
            return null;
        }
        catch (ApiRequestException failure)
        {
            // Not pending means the local view was stale. Reload so the page stops offering a
            // cancel, and still return the error.
            if (failure.Error.Code == "ACCOUNT_DELETION_NOT_PENDING")
                await ReloadAsync();
            return failure.Error;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return new AppError("UNKNOWN", HttpStatus: null, error.GetType().Name);
        }
        finally
        {
            _cancelling.Value = false;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    private async Task ReloadAsync()
    {
        try
        {
            // Only API failures are swallowed; anything else reaches the caller's catch.
            await MainThreadHop.OnMainAsync(_options.Main, _options.Session.ReloadAccountAsync(_stop.Token));
        }
        // Best effort: a stale view self-corrects on next use.
        catch (ApiRequestException failure)
        {
            _options.Log.Info(AccountSecurity.LogCategory, $"Could not read the account again: {failure.Error.Code}.");
        }
    }
}
