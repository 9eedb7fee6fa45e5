using AlteTor.Api;

namespace AlteTor.Session;

/// <summary>Pure scheduling rules for the tokens; no timers, so they are testable directly.</summary>
public static class TokenSchedule
{
	/// <summary>Refresh this long before the access token would expire, so a request made now is
	/// not racing the expiry.</summary>
	public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

	/// <summary>Lowest delay used for a scheduled refresh, which keeps a short-lived token from
	/// causing a zero-delay loop.</summary>
	public static readonly TimeSpan MinimumRefreshDelay = TimeSpan.FromSeconds(5);

	/// <summary>Delay before trying again after a refresh that failed for a reason the server did
	/// not end the session over, such as a lost connection.</summary>
	public static readonly TimeSpan TransientRetryDelay = TimeSpan.FromSeconds(15);

	/// <summary>
	/// How much access-token life must remain for the shared token to be used without a refresh.
	/// </summary>
	public static readonly TimeSpan MinimumRemainingLifetime = TimeSpan.FromSeconds(30);

	/// <summary>
	/// For example, a 15-minute lifetime gives 14 minutes. A 50-second lifetime gives -10 s,
	/// clamped to 5 s.
	/// </summary>
	public static TimeSpan RefreshDelay(TimeSpan lifetime)
	{
		var delay = lifetime - RefreshMargin;
		return delay < MinimumRefreshDelay ? MinimumRefreshDelay : delay;
	}

	/// <summary>
	/// Exactly 30 s left is still usable, 29 s is not. The 60 s refresh margin means a scheduled
	/// refresh normally lands first.
	/// </summary>
	public static bool IsUsable(TimeSpan remaining) => remaining >= MinimumRemainingLifetime;
}
