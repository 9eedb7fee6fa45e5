using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.Session;

/// <summary>
/// The one place the client holds a session. It owns the refresh token, keeps the access token
/// shared with the HTTP client fresh, and holds who is signed in as a value the UI binds to. In
/// memory there is always the latest token the server issued; the stored copy follows it
/// through the vault's queue, which orders the writes.
/// </summary>
public sealed class ClientSession : IAccessTokenSource, ISessionRestore, IDisposable
{
	/// <summary>How long a single vault operation may take.</summary>
	public static readonly TimeSpan VaultTimeout = VaultQueue.Limit;

	/// <summary>How long shutdown may wait for a token already queued for writing.</summary>
	public static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(2);

	private readonly IAuthGateway _gateway;
	private readonly VaultQueue _vault;
	private readonly IMainThread _main;
	private readonly TimeProvider _time;
	private readonly ClientLog _log;

	private readonly State<Account?> _account;
	private readonly State<string?> _accessToken;
	private readonly State<string?> _pendingEmail;
	private readonly State<DateTimeOffset?> _codeSentAt;
	/// <summary>
	/// A monotonic timestamp from the TimeProvider, so the token's age measured against it does not
	/// move when the wall clock jumps.
	/// </summary>
	private long _accessTokenReceivedAt;
	private TimeSpan _accessTokenLifetime;

	/// <summary>
	/// The refresh token in memory. It is set as soon as the server issues it, ahead of the
	/// vault's write, so a revocation can always present the latest token.
	/// </summary>
	private string? _refreshToken;

	/// <summary>
	/// Raised by every new session and by every clear. Work captures it before an await and drops
	/// its result if the value has changed by the time it resumes.
	/// </summary>
	private int _generation;
	/// <summary>
	/// The refresh now running, shared by every caller that asks while it runs. It is null when
	/// none is running.
	/// </summary>
	private Task<Refresh>? _refreshInFlight;
	private readonly MainThreadTimer _refreshTimer;
	private readonly CancellationTokenSource _ended = new();

	public ClientSession(
		IAuthGateway gateway,
		ITokenVault vault,
		Reactor reactor,
		IMainThread main,
		TimeProvider time,
		ClientLog log)
	{
		ArgumentNullException.ThrowIfNull(gateway);
		ArgumentNullException.ThrowIfNull(vault);
		ArgumentNullException.ThrowIfNull(reactor);
		ArgumentNullException.ThrowIfNull(main);
		ArgumentNullException.ThrowIfNull(time);
		ArgumentNullException.ThrowIfNull(log);

		_gateway = gateway;
		// The queue orders writes, replaces and clears, so the stored token follows the in-memory
		// one in the same order.
		_vault = new VaultQueue(vault, time, log);
		_refreshTimer = new MainThreadTimer(time, main);
		_main = main;
		_time = time;
		_log = log;

		_account = reactor.State<Account?>(null);
		_accessToken = reactor.State<string?>(null);
		_pendingEmail = reactor.State<string?>(null);
		_codeSentAt = reactor.State<DateTimeOffset?>(null);
		IsSignedIn = reactor.Computed(() => _account.Value is not null && _accessToken.Value is not null);
	}

	/// <summary>The signed-in account, or <c>null</c>.</summary>
	public IReadOnlyState<Account?> Account => _account;

	/// <summary>Whether a session exists. Derived, so it can never disagree with the account and the access token.</summary>
	public IReadOnlyState<bool> IsSignedIn { get; }

	/// <summary>The email still waiting for its verification code, if any.</summary>
	public IReadOnlyState<string?> PendingEmail => _pendingEmail;

	/// <summary>When the current code was sent, so a countdown can start from that rather than
	/// from when the page appeared. <c>null</c> when the send time is not known.</summary>
	public IReadOnlyState<DateTimeOffset?> VerificationCodeSentAt => _codeSentAt;

	/// <summary>
	/// A session ended: the user signed out, or the server refused the session. The session is
	/// already gone locally when this fires.
	/// </summary>
	public event Action<SessionEnd>? Ended;

	/// <summary>
	/// Registers a new account, then waits for the verification code it was sent.
	/// </summary>
	public async Task RegisterAsync(Registration registration, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(registration);

		// Everything after an await in an async state machine resumes on the thread that
		// called, but that is incidental rather than a contract — a caller running these
		// methods off the main thread would otherwise notify every observer there.
		await _main.OnMainAsync(_gateway.RegisterAsync(registration, cancellationToken));

		// Set only after the server accepted the registration. A failed request leaves any earlier
		// wait as it was.
		_pendingEmail.Value = AuthRules.NormalizeEmail(registration.Email);
		_codeSentAt.Value = _time.GetUtcNow();
	}

	/// <summary>
	/// Confirms the pending email with its code. The server answers with a session, so this
	/// signs in too.
	/// </summary>
	public async Task VerifyEmailAsync(string code, CancellationToken cancellationToken)
	{
		// With no pending email there is nothing to verify, so the caller sees the same error as a
		// wrong code.
		var email = _pendingEmail.Value ?? throw AuthErrors.InvalidVerificationCode();

		ApplySession(await _main.OnMainAsync(_gateway.VerifyEmailAsync(email, code, cancellationToken)));
	}

	public async Task ResendVerificationCodeAsync(CancellationToken cancellationToken)
	{
		var email = _pendingEmail.Value;

		// Nothing is waiting for a code, so there is nothing to resend. The send time stays as it
		// was.
		if (email is null)
		{
			return;
		}

		await _main.OnMainAsync(_gateway.ResendVerificationAsync(email, cancellationToken));
		_codeSentAt.Value = _time.GetUtcNow();
	}

	public Task LoginAsync(string email, string password, CancellationToken cancellationToken) =>
		LoginAsync(email, password, twoFactorCode: null, cancellationToken);

	public async Task LoginAsync(string email, string password, string? twoFactorCode, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(email);

		AuthSession session;

		try
		{
			session = await _main.OnMainAsync(_gateway.LoginAsync(email, password, twoFactorCode, cancellationToken));
		}
		catch (ApiRequestException ex) when (AuthErrors.IsEmailNotVerified(ex.Error))
		{
			// The account exists but its email is not verified yet, so the verification wait
			// starts here. The caller still sees the failure.
			_pendingEmail.Value = AuthRules.NormalizeEmail(email);
			// The server refused the login without saying whether or when it sent a code.
			_codeSentAt.Value = null;
			throw;
		}

		ApplySession(session);
	}

	/// <summary>
	/// Two-factor authentication was turned on; updates the account the UI shows.
	/// </summary>
	public void TwoFactorTurnedOn()
	{
		// Writes only on a real change, so observers are not notified for nothing.
		if (_account.Value is { } account && !account.TwoFactorEnabled)
		{
			_account.Value = account with { TwoFactorEnabled = true };
		}
	}

	/// <summary>Two-factor authentication was turned off. See <see cref="TwoFactorTurnedOn"/>.</summary>
	public void TwoFactorTurnedOff()
	{
		if (_account.Value is { } account && account.TwoFactorEnabled)
		{
			_account.Value = account with { TwoFactorEnabled = false };
		}
	}

	public void DeletionRequested(DateTimeOffset effectiveAt)
	{
		if (_account.Value is { } account)
		{
			_account.Value = account with { DeletionEffectiveAt = effectiveAt };
		}
	}

	public void DeletionCancelled()
	{
		if (_account.Value is { DeletionEffectiveAt: not null } account)
		{
			_account.Value = account with { DeletionEffectiveAt = null };
		}
	}

	/// <summary>
	/// Pulls the account from the server and replaces what the UI shows. The session stays
	/// valid through a failure here: the next request takes a fresh access token, and a
	/// momentary error on this read is not reason to bounce someone to the login page.
	/// </summary>
	public async Task ReloadAccountAsync(CancellationToken cancellationToken)
	{
		if (_account.Value is null)
		{
			return;
		}

		// Captured before the await. Compared afterwards to tell whether the session changed in
		// between.
		var generation = _generation;
		var account = await _main.OnMainAsync(_gateway.GetAccountAsync(cancellationToken));

		// A logout or a fresh login while this was in flight means the server answered for
		// an account the user has since signed out of, or a different one than the one on
		// screen now. Dropping the result keeps the view from briefly showing either.
		if (generation == _generation && _account.Value is not null)
		{
			_account.Value = account;
		}
	}

	/// <summary>
	/// Refreshes the session.
	/// </summary>
	/// <returns><c>true</c> when the session was refreshed.</returns>
	public async Task<bool> RefreshAsync()
	{
		var refreshed = await SingleFlightRefreshAsync();
		return refreshed.Outcome == RefreshOutcome.Refreshed;
	}

	/// <summary>
	/// Rebuilds the session at launch, from the refresh token the vault kept, and reads the
	/// account it belongs to.
	/// </summary>
	public async Task<RestoreOutcome> RestoreAsync()
	{
		if (_refreshToken is null)
		{
			var stored = await ReadStoredAsync();
			// A login during the vault read may already have set a newer token. The stored one
			// must not replace it.
			_refreshToken ??= stored;
		}

		var refreshed = await SingleFlightRefreshAsync();

		if (refreshed.Outcome != RefreshOutcome.Refreshed)
		{
			if (refreshed.Outcome == RefreshOutcome.SignedOut)
			{
				return RestoreOutcome.SignedOut;
			}

			// Keeps the refresh token in memory and in the vault, so a later attempt can still use
			// it.
			ResetInMemorySession();
			return RestoreOutcome.Unavailable;
		}

		var generation = _generation;

		try
		{
			// No caller token here. Only disposal cancels this read.
			var account = await _main.OnMainAsync(_gateway.GetAccountAsync(_ended.Token));

			if (generation == _generation)
			{
				_account.Value = account;
			}
		}
		catch (Exception ex)
		{
			if (generation != _generation)
			{
				// A login or logout took over while this read ran. The result reports the session
				// that exists now.
				return _account.Value is null ? RestoreOutcome.SignedOut : RestoreOutcome.Restored;
			}

			if (ex is ApiRequestException { Error: var endsWith } && AuthErrors.EndsSession(endsWith))
			{
				EndSession(endsWith);
				return RestoreOutcome.SignedOut;
			}

			// A read that did not confirm the session ended keeps the refresh token, so the
			// next launch can try again; this run goes on without an account.
			_log.Warning("session", "Could not read the account: " + SessionLog.Describe(ex));
			ResetInMemorySession();
			return RestoreOutcome.Unavailable;
		}

		// The account stays null when the session changed after a successful read.
		return _account.Value is null ? RestoreOutcome.SignedOut : RestoreOutcome.Restored;
	}

	public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
		_main.RunOnMainAsync(() => ValidAccessTokenAsync(forceRefresh)).WaitAsync(cancellationToken);

	public async Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(email);

		await _main.OnMainAsync(_gateway.ForgotPasswordAsync(email, cancellationToken));

		// The reset mails a code, entered on the same page as a verification code. Its send
		// time is not known here.
		_pendingEmail.Value = AuthRules.NormalizeEmail(email);
		_codeSentAt.Value = null;
	}

	public async Task ResetPasswordAsync(string code, string newPassword, CancellationToken cancellationToken)
	{
		var email = _pendingEmail.Value ?? throw AuthErrors.InvalidVerificationCode();

		await _main.OnMainAsync(_gateway.ResetPasswordAsync(email, code, newPassword, cancellationToken));
	}

	public void SetPendingEmail(string email)
	{
		// An empty address clears the wait, so the verification screen is not left with
		// nothing to submit.
		_pendingEmail.Value = string.IsNullOrEmpty(email) ? null : AuthRules.NormalizeEmail(email);
		_codeSentAt.Value = null;
	}

	public async Task LogoutAsync()
	{
		// Stops a scheduled refresh from starting while the logout is under way.
		CancelRefreshTimer();

		// Read before ClearSession wipes the account.
		var email = _account.Value?.Email;

		// A failed launch never produced a session, so the window can ask to log out with
		// nothing here — and with nothing to revoke there is nothing to say about one.
		var refreshToken = _refreshToken ?? await ReadStoredAsync();

		if (refreshToken is not null)
		{
			// Revoking on the server keeps a live session from being left behind after logout.
			await RevokeAsync(refreshToken);
		}

		// Raises the generation, so a refresh or account read still in flight drops its result.
		ClearSession();

		if (refreshToken is not null)
		{
			Ended?.Invoke(new SessionEnd(SessionEndReason.SignedOut, email));
		}
	}

	/// <summary>
	/// Refreshes the session after the system clock jumped, since the scheduled refresh may
	/// have been missed.
	/// </summary>
	public void OnClockJumped(ClockJump jump)
	{
		if (_account.Value is null)
		{
			return;
		}

		// The token may now be past its own expiry, which the scheduled refresh could not
		// account for.
		_log.Info("session", "Refreshing the session after the clock jumped.");
		_ = SingleFlightRefreshAsync();
	}

	public void Dispose()
	{
		CancelRefreshTimer();
		// Bounded by ExitWait. The cancel comes after it, and after the cancel no refresh is
		// scheduled and in-flight gateway calls are cancelled.
		_vault.WaitUntilIdle(ExitWait);
		_ended.Cancel();
	}

	private async Task<string?> ValidAccessTokenAsync(bool forceRefresh)
	{
		// For example, a 15-minute token received 14 min 40 s ago has 20 s left. That is under the
		// 30 s minimum, so it is refreshed first.
		if (!forceRefresh
			&& _accessToken.Value is { } token
			&& TokenSchedule.IsUsable(_accessTokenLifetime - _time.GetElapsedTime(_accessTokenReceivedAt)))
		{
			return token;
		}

		var refreshed = await SingleFlightRefreshAsync();

		return refreshed.Outcome switch
		{
			RefreshOutcome.Refreshed => _accessToken.Value,
			RefreshOutcome.SignedOut => null,

			// The session survives, but no token could be had for this request.
			_ => throw new SessionUnavailableException(refreshed.Failure),
		};
	}

	private void ApplySession(AuthSession session)
	{
		// Read before ApplyTokens overwrites the in-memory token.
		var revokedAfterwards = _refreshToken;

		// A new session starts a new generation, so work begun for the previous one is
		// turned away when it finishes.
		_generation++;
		_account.Value = session.Account;
		_pendingEmail.Value = null;
		_codeSentAt.Value = null;
		// With no token in memory, the vault may still hold one from an earlier run. Replace hands
		// that one back for revocation. Otherwise the old token is revoked directly below.
		ApplyTokens(session.Tokens, replacesStored: revokedAfterwards is null);

		// The previous refresh token is no longer needed once the new session holds its own.
		if (revokedAfterwards is not null && revokedAfterwards != session.Tokens.RefreshToken)
		{
			_ = RevokeAsync(revokedAfterwards);
		}
	}

	private void ApplyTokens(AuthTokens tokens, bool replacesStored = false)
	{
		_accessToken.Value = tokens.AccessToken;
		_accessTokenReceivedAt = _time.GetTimestamp();
		_accessTokenLifetime = tokens.AccessTokenLifetime;

		// In memory at once: a revocation needs the latest token whatever the vault has
		// written so far.
		_refreshToken = tokens.RefreshToken;

		// Replacing the stored record revokes whatever token it held before; a plain write
		// just queues the new token.
		if (replacesStored)
		{
			// The stored token comes back through a callback and is posted to the main thread,
			// where session state lives.
			_vault.Replace(tokens.RefreshToken, stored => _main.Post(() => RevokeAsync(stored)));
		}
		else
		{
			_vault.Write(tokens.RefreshToken);
		}

		// A 15-minute token is refreshed after 14 minutes. A 40-second token is refreshed after
		// the 5-second minimum.
		ScheduleRefresh(TokenSchedule.RefreshDelay(tokens.AccessTokenLifetime));
	}

	private void ResetInMemorySession()
	{
		CancelRefreshTimer();
		_account.Value = null;
		_accessToken.Value = null;
	}

	private void ClearSession()
	{
		ResetInMemorySession();
		_refreshToken = null;
		// Raised here too, so work begun before a logout or an ended session is turned away.
		_generation++;
		_vault.Clear();
	}

	private void EndSession(AppError refusal)
	{
		var email = _account.Value?.Email;
		// Read before ClearSession, together with the email, for the event raised after it.
		var forSecurity = AuthErrors.EndedForSecurity(refusal);

		ClearSession();
		Ended?.Invoke(new SessionEnd(
			forSecurity ? SessionEndReason.EndedForSecurity : SessionEndReason.Expired,
			email));
	}

	private Task<Refresh> SingleFlightRefreshAsync()
	{
		// The session is touched from the main thread only, and every caller is on it, so
		// checking and assigning here races nothing. The field is cleared once the work
		// resolves.
		if (_refreshInFlight is { } current)
		{
			return current;
		}

		var work = RefreshWithServerAsync();

		if (!work.IsCompleted)
		{
			// A task that already completed has cleared the field itself; storing it would
			// hand its stale result to later callers.
			_refreshInFlight = work;
		}

		return work;
	}

	private async Task<Refresh> RefreshWithServerAsync()
	{
		try
		{
			var refreshToken = _refreshToken;

			// Nothing to exchange: there is no session to refresh.
			if (refreshToken is null)
			{
				// Also cancels the timer, so a session with no token never keeps refreshing.
				ResetInMemorySession();
				return new Refresh(RefreshOutcome.SignedOut);
			}

			var generation = _generation;

			try
			{
				var tokens = await _main.OnMainAsync(_gateway.RefreshAsync(refreshToken, _ended.Token));

				// The session changed while this was in flight; its answer belongs to the old one.
				if (generation != _generation)
				{
					return OutcomeOfCurrentSession();
				}

				ApplyTokens(tokens);
				return new Refresh(RefreshOutcome.Refreshed);
			}
			catch (Exception ex)
			{
				if (generation != _generation)
				{
					return OutcomeOfCurrentSession();
				}

				var failure = ex is ApiRequestException { Error: var got }
					? got
					: new AppError("UNKNOWN", null, SessionLog.Describe(ex));

				if (AuthErrors.EndsSession(failure))
				{
					EndSession(failure);
					return new Refresh(RefreshOutcome.SignedOut);
				}

				_log.Warning("session", "Could not refresh the session: " + SessionLog.Describe(ex));

				// The session survives a transient failure, so try again soon rather than
				// letting the access token run out first.
				if (_account.Value is not null)
				{
					ScheduleRefresh(TokenSchedule.TransientRetryDelay);
				}

				return new Refresh(RefreshOutcome.Unavailable, failure);
			}
		}
		finally
		{
			// Runs on every path, including the early return with no token.
			// SingleFlightRefreshAsync's completed-task check depends on that.
			_refreshInFlight = null;
		}
	}

	/// <summary>
	/// What a refresh that finds the session changed while it was in flight reports: the state
	/// of the current session rather than its own result.
	/// </summary>
	private Refresh OutcomeOfCurrentSession() =>
		new(_accessToken.Value is null ? RefreshOutcome.SignedOut : RefreshOutcome.Refreshed);

	private void ScheduleRefresh(TimeSpan delay)
	{
		// Nothing is scheduled once the session has shut down.
		if (_ended.IsCancellationRequested)
		{
			return;
		}

		_refreshTimer.Start(
			delay < TokenSchedule.MinimumRefreshDelay ? TokenSchedule.MinimumRefreshDelay : delay,
			() => SingleFlightRefreshAsync());
	}

	private void CancelRefreshTimer() => _refreshTimer.Cancel();

	/// <summary>
	/// The vault's answer is brought back to the main thread before callers touch session state.
	/// </summary>
	private async Task<string?> ReadStoredAsync() => await _main.OnMainAsync(_vault.ReadAsync());

	private async Task RevokeAsync(string refreshToken)
	{
		try
		{
			await _main.OnMainAsync(_gateway.LogoutAsync(refreshToken, _ended.Token));
		}
		catch (Exception ex)
		{
			// Best effort: the session is already gone locally, and the server discards an
			// unused token when it expires.
			_log.Info("session", "Could not revoke a session on the server: " + SessionLog.Describe(ex));
		}
	}

	/// <summary>
	/// Failure is set only for the Unavailable outcome.
	/// </summary>
	private readonly record struct Refresh(RefreshOutcome Outcome, AppError? Failure = null);
}
