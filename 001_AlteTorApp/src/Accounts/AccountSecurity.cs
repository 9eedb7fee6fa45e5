using System.Collections.Generic;
using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Accounts;

/// <summary>Which account action currently has the form over the page.</summary>
public enum AccountForm
{
    /// <summary>No action open.</summary>
    None,

    /// <summary>Changing the password.</summary>
    Password,

    /// <summary>Changing the email address.</summary>
    Email,

    /// <summary>Turning two-factor on.</summary>
    TwoFactor,

    /// <summary>Requesting or cancelling account deletion.</summary>
    Deletion,
}

/// <summary>
/// The account-security surface — changing the password or the email, and
/// turning two-factor on or off — and the ordering it enforces.
///
/// What it is <em>not</em> responsible for is drawing anything. Both the
/// dedicated page and any form reachable from it are the same state machine
/// wearing different rendering, so this is the machine and the views are thin
/// reflections of it.
///
/// Sequencing lives here rather than in the view because it is the part that
/// must not drift: changing the password or the email, or requesting deletion,
/// needs two-factor on first. When it is off, or the server answers that
/// enrolment is required, two-factor opens instead.
/// </summary>
public sealed class AccountSecurity : IDisposable
{
    /// <summary>The stable log category every account action is recorded under.</summary>
    internal const string LogCategory = "account";

    private readonly AccountSecurityOptions _options;
    private readonly State<AccountForm> _form;
    private readonly State<TotpEnrolment?> _enrolment;
    private readonly State<IReadOnlyList<string>?> _recoveryCodes;
    private readonly State<bool> _askingEmailAgain;
    private readonly State<bool> _led;
    private readonly CancellationTokenSource _stop = new();

    public AccountSecurity(AccountSecurityOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;

        var reactor = options.Reactor;
        _form = reactor.State(AccountForm.None);
        _enrolment = reactor.State<TotpEnrolment?>(null);
        _recoveryCodes = reactor.State<IReadOnlyList<string>?>(null);
        _askingEmailAgain = reactor.State(false);
        _led = reactor.State(false);

        // With no account this is false, so every sensitive action routes to two-factor.
        TwoFactorOn = reactor.Computed(() => options.Session.Account.Value?.TwoFactorEnabled ?? false);
        IsStaff = reactor.Computed(() => options.Session.Account.Value?.IsStaff ?? false);
        PendingEmail = reactor.Computed(() => options.Session.Account.Value?.PendingEmail);
        // A pending email alone is not enough; AskEmailAgain overrides it until the next request
        // or until Forget runs.
        AwaitingEmailCode = reactor.Computed(() => PendingEmail.Value is not null && !_askingEmailAgain.Value);

        // Dispose detaches this handler; without that the session keeps this instance alive and
        // keeps closing its form.
        options.Session.Ended += OnSessionEnded;
    }

    /// <summary>Which action, if any, has the form over the page.</summary>
    public IReadOnlyState<AccountForm> Form => _form;

    /// <summary>Whether the account has two-factor switched on.</summary>
    public IReadOnlyState<bool> TwoFactorOn { get; }

    /// <summary>Whether the account is staff.</summary>
    public IReadOnlyState<bool> IsStaff { get; }

    /// <summary>
    /// The email an address change is waiting on, from the account.
    /// </summary>
    public IReadOnlyState<string?> PendingEmail { get; }

    /// <summary>
    /// Whether the form should be asking for the code the change mail was sent
    /// to, rather than for a new address. True while one is pending — a refresh
    /// mid-change must not drop the person back to asking for an address — and
    /// until they choose to start over.
    /// </summary>
    public IReadOnlyState<bool> AwaitingEmailCode { get; }

    /// <summary>The secret and URI handed over, while enrolment is awaiting its one time code.</summary>
    public IReadOnlyState<TotpEnrolment?> Enrolment => _enrolment;

    /// <summary>The recovery codes, shown once, while enrolment is still displayable.</summary>
    public IReadOnlyState<IReadOnlyList<string>?> RecoveryCodes => _recoveryCodes;

    /// <summary>
    /// Whether the current <see cref="AccountForm.TwoFactor"/> is there because
    /// a change was stopped, rather than asked for.
    /// </summary>
    public IReadOnlyState<bool> LedToTwoFactor => _led;

    /// <summary>
    /// Open <paramref name="form"/>, unless it is one two-factor must come
    /// first for and it is off — in which case two-factor opens instead.
    /// </summary>
    /// <remarks>
    /// This is the one place the ordering rule is decided. Everything that
    /// starts one of the actions goes through it, so the rule exists once.
    /// </remarks>
    public void OpenValueAction(AccountForm form)
    {
        // None and TwoFactor are never redirected, so LeadToTwoFactor cannot loop back into
        // itself.
        var sensitive = form is AccountForm.Password or AccountForm.Email or AccountForm.Deletion;
        if (sensitive && !TwoFactorOn.Value)
            LeadToTwoFactor();
        else
            Open(form);
    }

    /// <summary>Open a form directly, with no ordering to enforce.</summary>
    public void Open(AccountForm form)
    {
        // Reopening the form already open keeps its state. For example, the recovery codes on
        // screen survive Open(TwoFactor).
        if (form != _form.Value) Forget();
        _form.Value = form;
    }

    /// <summary>Close whatever is open and drop every per-form secret it held.</summary>
    public void Close()
    {
        // Secrets go before the form changes, so nothing is rendered from them after the change.
        Forget();
        _form.Value = AccountForm.None;
    }

    /// <summary>
    /// Change the password and close the form.
    /// </summary>
    public Task<AppError?> ChangePasswordAsync(string currentPassword, string newPassword, string code) =>
        RunAsync(async cancel =>
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.Account
                .ChangePasswordAsync(currentPassword, newPassword, code.Trim(), cancel));
            Close();
        });

    /// <summary>
    /// Ask for the address to change to. The change is confirmed in two steps —
    /// a mail to the new address, then a code — so this only requests the
    /// confirmation for it.
    /// </summary>
    /// <remarks>
    /// Whether this starts the change or <em>re</em>sends the code for one
    /// already underway is the server's determination, not this client's.
    /// </remarks>
    public Task<AppError?> RequestEmailChangeAsync(string newEmail, string code) =>
        RunAsync(async cancel =>
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.Account
                .RequestEmailChangeAsync(AuthRules.NormalizeEmail(newEmail), code.Trim(), cancel));
            // This clears "start over", so once the reload brings a pending email the form asks
            // for the code.
            _askingEmailAgain.Value = false;
            // The reload is what fills PendingEmail. If it fails, the action still returns null
            // and the form keeps asking for an address.
            await ReloadAsync(cancel);
        });

    /// <summary>
    /// Confirm a requested email change with the code mailed to the new
    /// address. Success changes the address the account signs in with, so the
    /// session gets a fresh account and the form closes.
    /// </summary>
    public Task<AppError?> ConfirmEmailChangeAsync(string code) =>
        RunAsync(async cancel =>
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.Account
                .ConfirmEmailChangeAsync(code.Trim(), cancel));
            // The reload comes before Close, so the page behind the form already shows the new
            // address.
            await ReloadAsync(cancel);
            Close();
        });

    /// <summary>
    /// Give up on the pending change and ask for an address again. The address
    /// field was never discarded — only the switch between asking and
    /// confirming.
    /// </summary>
    public void AskEmailAgain() => _askingEmailAgain.Value = true;

    /// <summary>
    /// Start enrolling, asking for the secret and URI up front so the QR code
    /// and the typed alternative can appear together on the next render.
    /// </summary>
    public Task<AppError?> BeginTwoFactorAsync(string password) =>
        RunAsync(async cancel =>
        {
            // Enrolment is only replaced on success; a failed attempt leaves any earlier secret on
            // screen.
            _enrolment.Value = await MainThreadHop.OnMainAsync(_options.Main, _options.TwoFactor
                .EnrolAsync(password, cancel));
        });

    /// <summary>
    /// Finish enrolment and switch the feature on. The recovery codes are kept
    /// for display exactly once; after that the page only knows that
    /// two-factor is on.
    /// </summary>
    public Task<AppError?> ConfirmTwoFactorAsync(string code) =>
        RunAsync(async cancel =>
        {
            var codes = await MainThreadHop.OnMainAsync(_options.Main, _options.TwoFactor
                .ConfirmAsync(code.Trim(), cancel));

            // Two-factor is on now regardless of what happens next, so the rest
            // of the page must learn that before the codes are gone.
            _options.Session.TwoFactorTurnedOn();
            // The form stays on TwoFactor so the codes can be read; only FinishTwoFactor or
            // another Forget drops them.
            _enrolment.Value = null;
            _recoveryCodes.Value = codes;
        });

    /// <summary>
    /// Acknowledge the recovery codes and leave the form. They are dropped
    /// immediately, so there is no second chance to read them here — which is
    /// the point of showing them only once.
    /// </summary>
    public void FinishTwoFactor() => Close();

    /// <summary>Turn two-factor off after another confirmation.</summary>
    public Task<AppError?> DisableTwoFactorAsync(string code) =>
        RunAsync(async cancel =>
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.TwoFactor.DisableAsync(code.Trim(), cancel));

            // Without this the page keeps offering a control it can no longer honour.
            _options.Session.TwoFactorTurnedOff();
            Close();
        });

    /// <summary>
    /// Stop everything and detach from the session.
    /// </summary>
    public void Dispose()
    {
        // The handler is detached before cancelling, so a session ending during teardown does not
        // touch disposed state.
        _options.Session.Ended -= OnSessionEnded;
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Ending the session drops the enrolment secret and the recovery codes along with the form.
    /// </summary>
    private void OnSessionEnded(SessionEnd end) => Close();

    private async Task ReloadAsync(CancellationToken cancel)
    {
        try
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.Session.ReloadAccountAsync(cancel));
        }
        // Best effort: the change has already succeeded. A stale account view
        // self-corrects on the next reload.
        catch (ApiRequestException failure)
        {
            _options.Log.Info(LogCategory, $"Could not read the account again: {failure.Error.Code}.");
        }
    }

    private void Forget()
    {
        _enrolment.Value = null;
        _recoveryCodes.Value = null;
        // This resets "start over", so reopening the email form with a change pending goes
        // straight to the code step.
        _askingEmailAgain.Value = false;
        _led.Value = false;
    }

    private void LeadToTwoFactor()
    {
        Open(AccountForm.TwoFactor);
        // This must follow Open, because Open's Forget clears it when the form changes.
        _led.Value = true;
    }

    private async Task<AppError?> RunAsync(Func<CancellationToken, Task> action)
    {
        try
        {
            await MainThreadHop.OnMainAsync(_options.Main, action(_stop.Token));
            return null;
        }
        catch (ApiRequestException failure)
        {
            // The server's answer wins over the local flag. Marking two-factor off keeps later
            // OpenValueAction calls redirecting too, and the error is still returned.
            if (failure.Error.Code == "TOTP_ENROLMENT_REQUIRED")
            {
                _options.Session.TwoFactorTurnedOff();
                LeadToTwoFactor();
            }
            return failure.Error;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _options.Log.Error(LogCategory, "An account action failed unexpectedly.", error);
            return new AppError("UNKNOWN", HttpStatus: null, error.GetType().Name);
        }
    }
}
