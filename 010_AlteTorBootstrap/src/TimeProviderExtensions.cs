namespace AlteTor.Bootstrap;

/// <summary>One-shot timers on a <see cref="TimeProvider"/>.</summary>
internal static class TimeProviderExtensions
{
	/// <summary>Runs <paramref name="callback"/> once, <paramref name="due"/> from now on this clock. Disposing the
	/// result before then disarms it.</summary>
	public static ITimer RegisterTimerAt(this TimeProvider time, Action callback, TimeSpan due)
	{
		ArgumentNullException.ThrowIfNull(time);
		ArgumentNullException.ThrowIfNull(callback);
		return time.CreateTimer(_ => callback(), null, due, Timeout.InfiniteTimeSpan);
	}
}
