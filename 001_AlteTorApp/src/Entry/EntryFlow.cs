using AlteTor.Api.Auth;
using AlteTor.Api;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;
using AlteTor.Localization;
using AlteTor.App.Startup;

namespace AlteTor.App.Entry;

/// <summary>
/// Which page of the entry flow is on screen.
/// </summary>
public enum EntryScreen
{
    /// <summary>
    /// Every flow starts here, and only StartAsync moves off it. A session ending during boot
    /// leaves the screen here for boot to decide.
    /// </summary>
    Boot,

    SignIn,

    Register,

    /// <summary>
    /// Reached when a sign-in answers that a code is required. The password typed for that sign-in
    /// waits in _pendingPassword.
    /// </summary>
    TwoFactorCode,

    /// <summary>
    /// Opened by SignedIn for an email account without two-step verification, so it comes before
    /// the SignedIn screen rather than replacing it.
    /// </summary>
    TwoFactorEnrol,

    TwoFactorRecover,

    ForgotPassword,

    ResetPassword,

    VerifyEmail,

    /// <summary>
    /// Set only by SignedIn, once no enrolment offer is due.
    /// </summary>
    SignedIn,
}

/// <summary>
/// A one-shot message the entry flow sends to the gate menu.
/// </summary>
public enum EntryNotice
{
    /// <summary>
    /// The password reset worked.
    /// </summary>
    PasswordChanged,

    /// <summary>
    /// The session ran out and the client signed them out.
    /// </summary>
    SessionExpired,

    /// <summary>
    /// The account was signed out everywhere, or its password changed, while the
    /// client was open.
    /// </summary>
    SessionEndedForSecurity
}

/// <summary>
/// The first-run half of the window: boot, sign in, register, forgot password,
/// reset and verify. It owns which page a visitor is on and the text they have
/// typed, so closing the window to read an e-mail sent from those screens comes
/// back to where they were. The messages stay in <see cref="Session"/>; this
/// class only turns a failed call into a page and a line of text, because a page
/// a test cannot see is a page that is only checked by hand.
/// </summary>
public sealed class EntryFlow : IDisposable
{
    /// <summary>
    /// How long to leave the button greyed out after a verification code is sent,
    /// so a click spam or a frozen screen cannot refire the e-mail.
    /// </summary>
    public static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The log category.
    /// </summary>
    internal const string LogCategory = "entry";

    private readonly EntryFlowOptions _options;
    private readonly State<EntryScreen> _screen;
    private readonly State<string> _email;
    private readonly State<EntryNotice?> _notice;
    private readonly State<TotpEnrolment?> _enrolment;
    private readonly State<IReadOnlyList<string>?> _recoveryCodes;
    private readonly State<bool> _accessCodeAsked;
    /// <summary>
    /// Every action gets this token. Dispose cancels it, so a call still running ends with
    /// OperationCanceledException, which RunAsync passes on rather than logging.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    // The password the visitor just typed, waiting for the second half of the
    // sign-in they start without one. Held for the seconds between the two steps
    // and wiped when they are not.
    private string? _pendingPassword;

    // The call that does the once-only work near the start, if it has been asked
    // for. One start, one answer to every caller.
    private Task? _start;

    /// <param name="options">What this flow is built from.</param>
    /// <exception cref="ArgumentNullException">No <paramref name="options"/>.</exception>
    public EntryFlow(EntryFlowOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;

        var reactor = options.Reactor;
        _screen = reactor.State(EntryScreen.Boot);
        // A remembered address fills the box. Null becomes the empty string, so Email never holds
        // null.
        _email = reactor.State(options.Remembered.Email ?? "");
        _notice = reactor.State<EntryNotice?>(null);
        _enrolment = reactor.State<TotpEnrolment?>(null);
        _recoveryCodes = reactor.State<IReadOnlyList<string>?>(null);
        // True until ReadTermsAsync answers, so the layout does not jump when the field turns out
        // to be needed.
        _accessCodeAsked = reactor.State(true);
        // This is the session's own state, not a second one, so it follows whatever the session
        // records.
        VerifyingEmail = options.Session.PendingEmail;
        // Recomputed from the same pending address, so it turns false when the session clears it.
        CodeSent = reactor.Computed(() => options.Session.PendingEmail.Value != null);

        // Dispose has to unsubscribe this, or the session keeps the flow alive and keeps calling
        // it.
        options.Session.Ended += OnSessionEnded;
    }

    /// <summary>
    /// Which page is on screen. The entry page watches this, so changing it is what
    /// moves the page.
    /// </summary>
    public IReadOnlyState<EntryScreen> Screen => _screen;

    /// <summary>
    /// The e-mail address the page is filling in.
    /// </summary>
    public IReadOnlyState<string> Email => _email;

    /// <summary>
    /// A line to show above the field it is about, or the sentence that ends one
    /// visit to the page. Cleared whenever the page changes.
    /// </summary>
    public IReadOnlyState<EntryNotice?> Notice => _notice;

    /// <summary>
    /// What was last sent, null if nothing was sent since the page opened or the
    /// code has been used.
    /// </summary>
    public IReadOnlyState<string?> VerifyingEmail { get; }

    /// <summary>
    /// Whether a verification code has been sent, so the page shows its code box
    /// until back up or one is used. It is on both the page that asks for the
    /// code and the one that carries it out, so moving between the two while
    /// deciding which is wanted keeps what was sent.
    /// </summary>
    public IReadOnlyState<bool> CodeSent { get; }

    /// <summary>
    /// The QR code and manual link drawn on the enrol page, or null between a
    /// finished enrolment and asking for the next one.
    /// </summary>
    public IReadOnlyState<TotpEnrolment?> Enrolment => _enrolment;

    /// <summary>
    /// The codes the visitor is asked to save, set once the authenticator has
    /// been proved so the page can show them instead of asking again. Cleared
    /// when they leave the page.
    /// </summary>
    public IReadOnlyState<IReadOnlyList<string>?> RecoveryCodes => _recoveryCodes;

    /// <summary>
    /// Whether the registration page is asking for an access code. The server's
    /// terms say whether registration is open, so this is settled by asking it,
    /// which happens when the page opens. Open until then, so the field has its
    /// finished layout while the answer is still on the way.
    /// </summary>
    public IReadOnlyState<bool> AccessCodeAsked => _accessCodeAsked;

    /// <summary>
    /// Whether this signed-in session passed a second factor, which is what lets
    /// an action that needs one ask again without asking again.
    /// </summary>
    public bool TwoFactorProved { get; private set; }

    /// <summary>
    /// The boot that runs before anyone can sign in, so the gate can show it over
    /// a frame that was never the entry page.
    /// </summary>
    public StartupFlow Startup => _options.Startup;

    /// <summary>
    /// Begins boot once and returns that one task to every caller. The gate holds
    /// this, so it can ask "has it finished?" on every frame without ever starting
    /// boot a second time.
    /// </summary>
    /// <returns>The one boot this flow has, whenever it is asked.</returns>
    public Task StartAsync() => _start ??= StartCoreAsync();

    /// <summary>
    /// Puts the address the page is filling in.
    /// </summary>
    /// <param name="email">What is in the box.</param>
    public void SetEmail(string email) => _email.Value = email ?? "";

    /// <summary>
    /// Moves to <paramref name="screen"/>. Deliberately not for turning to one of
    /// the codes pages by pressing the button that asked for it, which only gets
    /// there by the URL it gave: a page that charges e-mail has to show its own
    /// reason before it does.
    /// </summary>
    /// <param name="screen">Where to go.</param>
    public void Show(EntryScreen screen)
    {
        // Boot, SignedIn and the code pages are refused here, so they are reached only through the
        // flow's own steps.
        if (screen is not (EntryScreen.SignIn or EntryScreen.Register or EntryScreen.ForgotPassword))
            throw new ArgumentOutOfRangeException(
                nameof(screen), screen,
                "Only sign in, register and forgot password open from a link.");
        // Leaving for a linked page drops any password kept for the code step.
        _pendingPassword = null;
        _notice.Value = null;
        _screen.Value = screen;
    }

    /// <summary>
    /// Signs in once. A verified account goes straight in; an unverified one moves
    /// to the page that carries it out, and the client is not signed in, so the
    /// gameplay gate stays shut until it is through. A verified two-step account
    /// asks for its code next, and the password typed here is kept for that second
    /// half.
    /// </summary>
    /// <param name="email">Which account.</param>
    /// <param name="password">Its password.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> SignInAsync(string email, string password) => RunAsync(async cancel =>
    {
        // Set before the login, so the verify and code pages, and SignInWithCodeAsync, use this
        // address even when the login throws.
        SetEmail(email);
        await _options.Session.LoginAsync(email, password, cancel);
        SignedIn();
    }, error =>
    {
        // Returning true makes RunAsync return null. The caller sees no error, and the new screen
        // is the whole answer.
        if (AuthErrors.IsEmailNotVerified(error))
        {
            // Carry out the verification this very code is for instead of stopping
            // at a line only the message service can complete.
            Open(EntryScreen.VerifyEmail);
            return true;
        }
        if (AuthErrors.IsTwoFactorCodeRequired(error))
        {
            // Kept until SignInWithCodeAsync succeeds, until Show moves away, or until the session
            // ends.
            _pendingPassword = password;
            Open(EntryScreen.TwoFactorCode);
            return true;
        }
        return false;
    });

    /// <summary>
    /// Signs in with the code the visitor is asked for, reusing the password they
    /// already typed. Without the password having been kept here, only a device
    /// token could sign in, and this page has none.
    /// </summary>
    /// <param name="code">The current code or a recovery code.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> SignInWithCodeAsync(string code) => RunAsync(async cancel =>
    {
        // With no kept password, the empty string is sent and the server's answer is returned as
        // it stands.
        string password = _pendingPassword ?? "";
        await _options.Session.LoginAsync(_email.Value, password, code.Trim(), cancel);
        // Cleared only after success, so a mistyped code can be tried again without going back for
        // the password.
        _pendingPassword = null;
        // Set before SignedIn, so anything reacting to the screen change sees the factor already
        // proved.
        TwoFactorProved = true;
        SignedIn();
    });

    /// <summary>
    /// Starts switching two-step verification on, against the password that is
    /// already typed.
    /// </summary>
    /// <param name="password">The current password.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> BeginEnrolmentAsync(string password) => RunAsync(async cancel =>
    {
        // Without a gateway this throws InvalidOperationException, which RunAsync logs and returns
        // as UNKNOWN.
        _enrolment.Value = await _options.Main.OnMainAsync(
            TwoFactorGateway().EnrolAsync(password, cancel));
    });

    /// <summary>
    /// Switches two-step verification on and replaces what is shown with the
    /// recovery codes, which are all there will ever be.
    /// </summary>
    /// <param name="code">The current code from the authenticator.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> ConfirmEnrolmentAsync(string code) => RunAsync(async cancel =>
    {
        var codes = await _options.Main.OnMainAsync(
            TwoFactorGateway().ConfirmAsync(code.Trim(), cancel));
        _options.Session.TwoFactorTurnedOn();
        TwoFactorProved = true;
        // The QR goes and the codes come in the same step. A non-null code list is what lets
        // FinishEnrolment go on.
        _enrolment.Value = null;
        _recoveryCodes.Value = codes;
    });

    /// <summary>
    /// Goes on from the codes panel. Does nothing while it is not showing, so a
    /// ticked consent box never moves anyone from an Apple ID or a guest, who were
    /// never on this page.
    /// </summary>
    public void FinishEnrolment()
    {
        // This also makes a second click do nothing, since the codes are cleared before SignedIn
        // runs.
        if (_recoveryCodes.Value == null) return;
        _recoveryCodes.Value = null;
        SignedIn();
    }

    /// <summary>
    /// Leaves the enrol page for <em>do not switch it on now</em>, which is sitting
    /// in front of a recovery code, and signs the account back out.
    ///
    /// Signing out rather than moving on matters: the page was signed in only to
    /// reach confirmation, so the visitor who read that sentence and chose not to
    /// protect the account would otherwise be given a session for one.
    /// </summary>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> LeaveEnrolmentAsync()
        => RunAsync(_ => _options.Session.LogoutAsync());

    /// <summary>
    /// Asks the server whether registration wants an access code. Checked rather
    /// than assumed, so the page never disagrees with the server about the same
    /// rules.
    /// </summary>
    public Task CheckAccessCodeAsync() => RunAsync(ReadTermsAsync);

    /// <summary>
    /// Creates the account, then moves to the page that verifies its address.
    /// </summary>
    /// <param name="email">The address that will own the account.</param>
    /// <param name="password">The password to set.</param>
    /// <param name="accessCode">The invite code, or the empty string when the
    /// server said this page needs none.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> RegisterAsync(string email, string password, string accessCode)
        => RunAsync(async cancel =>
        {
            SetEmail(email);
            // Read again at submit rather than trusted from when the page opened. The access code
            // then follows the server's current answer, and AccessCodeAsked is refreshed with it.
            RegistrationTerms terms = await ReadTermsAsync(cancel);
            // When registration is open, null is sent whatever was typed in the access code box.
            await _options.Session.RegisterAsync(
                new Registration(email, password, RegistrationLocale(), terms.Documents,
                    terms.OpenRegistration ? null : accessCode.Trim()),
                cancel);
            // Reached only after the account exists. A failed registration stays on this page with
            // its error.
            Open(EntryScreen.VerifyEmail);
        });

    /// <summary>
    /// Verifies the address on the account the last login or registration named.
    /// </summary>
    /// <param name="code">The code from the e-mail.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> VerifyAsync(string code) => RunAsync(async cancel =>
    {
        await _options.Session.VerifyEmailAsync(code, cancel);
        SignedIn();
    });

    /// <summary>
    /// Sends the verification code again. The server always answers this the same
    /// way, so sending again cannot say whether the address has an account.
    /// </summary>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> ResendCodeAsync()
        => RunAsync(cancel => _options.Session.ResendVerificationCodeAsync(cancel));

    /// <summary>
    /// How many whole seconds are left before the code may be sent again, zero when
    /// it may be sent now or none was sent.
    /// </summary>
    /// <returns>The seconds left, rounded up.</returns>
    public int ResendSecondsLeft()
    {
        // With no recorded send time there is nothing to wait for.
        if (_options.Session.VerificationCodeSentAt.Value is not { } sentAt) return 0;
        TimeSpan left = sentAt + ResendCooldown - _options.Time.GetUtcNow();
        // Rounded up, so zero shows only once the wait is really over. A code sent 30.2 s ago
        // leaves 60 − 30.2 = 29.8 s, shown as 30. A send time later than now gives more than 60.
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalSeconds);
    }

    /// <summary>
    /// Asks for the password-reset code. The next page shows regardless, since the
    /// server says nothing about whether the address has an account and the reset
    /// code they are given has to be used there.
    /// </summary>
    /// <param name="email">The address to reset.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> RequestPasswordResetAsync(string email) => RunAsync(async cancel =>
    {
        SetEmail(email);
        await _options.Session.RequestPasswordResetAsync(email, cancel);
        // Reached only when the request itself did not throw.
        Open(EntryScreen.ResetPassword);
    });

    /// <summary>
    /// Sets the new password and returns to sign-in, which carries the e-mail and
    /// says so.
    /// </summary>
    /// <param name="code">The reset code that was sent for this account.</param>
    /// <param name="newPassword">The password to set.</param>
    /// <returns>Null on success, otherwise what went wrong.</returns>
    public Task<AppError?> ResetPasswordAsync(string code, string newPassword)
        => RunAsync(async cancel =>
        {
            await _options.Session.ResetPasswordAsync(code, newPassword, cancel);
            // The session wiped what was typed before asking, so take the address
            // back out of it for sign-in to carry over. Kept rather than cleared,
            // so signing in after this is not typing it a second time.
            string? email = _options.Session.PendingEmail.Value;
            // With no pending address, the box keeps what it had.
            if (email != null) SetEmail(email);
            // Open clears the notice, so the notice has to be set after it.
            Open(EntryScreen.SignIn);
            _notice.Value = EntryNotice.PasswordChanged;
        });

    /// <summary>
    /// Stops listening for session endings. The flow lives for the whole application,
    /// so this is here for a test and for the host closing neatly, not for a player.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribed first, so a session ending during teardown no longer touches this flow's
        // state.
        _options.Session.Ended -= OnSessionEnded;
        // Ends any action still awaiting its token.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Runs at most once, because StartAsync caches the task.
    /// </summary>
    private async Task StartCoreAsync()
    {
        // Runs checks that touch the UI and release state, so it does not run on a
        // background thread.
        await _options.Main.OnMainAsync(_options.Startup.RunAsync());

        // Nobody gets a session when boot could not run the launcher, and the gate
        // holds right here rather than falling through to the entry page: a window
        // that waits for the outcome starts from one that can come back usable.
        if (_options.Startup.Phase.Value == StartupPhase.Blocked)
        {
            // The screen stays on Boot, so no sign-in page shows behind a blocked launcher.
            return;
        }

        if (_options.Session.IsSignedIn.Value)
        {
            // A restored session has not proved a second factor in this run, whatever an earlier
            // run did.
            TwoFactorProved = false;
            SignedIn();
        }
        else
        {
            // A session that ended during boot left the screen alone, so this is where the flow
            // leaves Boot.
            _screen.Value = EntryScreen.SignIn;
        }
    }

    private void SignedIn()
    {
        // With no account, nothing is remembered and no enrolment is offered.
        Account? account = _options.Session.Account.Value;
        if (account != null)
        {
            _options.Remembered.Remember(account.Email);

            // Only a player account can turn two-step verification on in this client,
            // and an account already using it has nothing left to offer.
            if (account.Kind == AccountKind.Player && !account.TwoFactorEnabled)
            {
                // Open clears the notice. Returning here means the SignedIn screen comes later,
                // through FinishEnrolment.
                Open(EntryScreen.TwoFactorEnrol);
                return;
            }
        }
        // Cleared so a notice from before the sign-in does not carry onto the signed-in screen.
        _notice.Value = null;
        _screen.Value = EntryScreen.SignedIn;
    }

    /// <summary>
    /// Only enrolment needs this, so a flow built without a gateway can still sign in.
    /// </summary>
    private ITwoFactorGateway TwoFactorGateway()
        => _options.TwoFactor ?? throw new InvalidOperationException(
            "The entry flow has no two-step verification gateway.");

    private async Task<RegistrationTerms> ReadTermsAsync(CancellationToken cancel)
    {
        RegistrationTerms terms = await _options.Main.OnMainAsync(_options.Auth.GetTermsAsync(cancel));
        // Open registration means no access code is asked for.
        _accessCodeAsked.Value = !terms.OpenRegistration;
        return terms;
    }

    // Clears what the page was showing before moving, so finishing one action
    // never drags its text onto another.
    private void Open(EntryScreen screen)
    {
        _notice.Value = null;
        _screen.Value = screen;
    }

    private void OnSessionEnded(SessionEnd end)
    {
        // Everything a signed-in visit held is dropped before the sign-in page shows.
        _pendingPassword = null;
        TwoFactorProved = false;
        _enrolment.Value = null;
        _recoveryCodes.Value = null;
        // When the end carries no address, or an empty one, the box keeps what it had.
        if (end.Email is { Length: > 0 } email) SetEmail(email);
        // Any other reason ends with no notice, which also clears an old one.
        _notice.Value = end.Reason switch
        {
            SessionEndReason.Expired => EntryNotice.SessionExpired,
            SessionEndReason.EndedForSecurity => EntryNotice.SessionEndedForSecurity,
            _ => null
        };
        // During boot the screen is left for StartCoreAsync, which decides after the session
        // restore.
        if (_screen.Value != EntryScreen.Boot) _screen.Value = EntryScreen.SignIn;
    }

    // The language a new account is filed under. The interface language when it
    // is one an account may be filed under, English otherwise, matching what the
    // window already addresses the signed-out visitor in.
    private string RegistrationLocale()
        => Locales.Match([_options.InterfaceLocale()], Locales.Supported);

    /// <summary>
    /// Null means success, or an error the page move already handled. A server error comes back as
    /// sent. Anything else is logged and becomes UNKNOWN. Cancellation is rethrown to the caller.
    /// </summary>
    private async Task<AppError?> RunAsync(
        Func<CancellationToken, Task> action,
        Func<AppError, bool>? handled = null)
    {
        try
        {
            // The action starts here and is awaited on the main thread.
            await _options.Main.OnMainAsync(action(_stop.Token));
            return null;
        }
        // What the server said, in its own words where it said them.
        catch (ApiRequestException failure)
        {
            return (handled?.Invoke(failure.Error) ?? false) ? null : failure.Error;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Logged here, because this is the point where a screenful of
            // buttons becomes a plain line: without this nothing of the failure
            // was ever written down, and a report could only say the screen
            // stayed on it.
            _options.Log.Error(LogCategory, "An entry action failed unexpectedly.", error);
            // Only the exception's type name reaches the page, never its message.
            return new AppError(
                "UNKNOWN", null, error.GetType().Name);
        }
    }
}
