using AlteTor.Api;
using AlteTor.Api.Clock;
using AlteTor.Core;

namespace AlteTor.App.Realtime;

/// <summary>
/// Reads the universe clock on request and whenever the server clock asks for a resync, feeding
/// both the server offset and the universe clock from one reading.
/// </summary>
public sealed class UniverseClockSync : IDisposable
{
	private readonly IUniverseClockGateway _gateway;
	private readonly ServerClock _server;
	private readonly UniverseClock _universe;
	private readonly IMainThread _main;
	private readonly TimeProvider _time;
	private readonly CancellationTokenSource _stop = new();
	private bool _reading;
	private bool _disposed;

	public UniverseClockSync(
		IUniverseClockGateway gateway,
		ServerClock server,
		UniverseClock universe,
		IMainThread main,
		TimeProvider time)
	{
		_gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
		_server = server ?? throw new ArgumentNullException(nameof(server));
		_universe = universe ?? throw new ArgumentNullException(nameof(universe));
		_main = main ?? throw new ArgumentNullException(nameof(main));
		_time = time ?? throw new ArgumentNullException(nameof(time));
		// Unsubscribed in Dispose; the channel holds no other reference that would keep this
		// alive.
		_server.ResyncNeeded += Resync;
	}

	// reads once, learns the offset the moment the bytes arrive, and moves the clock on the main
	// thread; a second call while one is still in flight is refused rather than queued.
	public async Task<bool> ReadAsync()
	{
		if (_reading || _disposed) { return false; }
		_reading = true;
		try
		{
			var sent = _time.GetTimestamp();
			var trip = TimeSpan.Zero;
			// trip is written by the callback before the awaited task completes, so it holds the
			// measured round trip by the time it is read below.
			var reading = await _main.OnMainAsync(MeasureAsync(sent, elapsed => trip = elapsed));
			// A reading that lands after Dispose is dropped rather than moving clocks that are no
			// longer being kept.
			if (_disposed) { return false; }
			_server.AddSample(reading.ServerTime, trip);
			_universe.Update(
				reading.Ut,
				reading.ServerTime,
				reading.Paused,
				reading.Reason,
				reading.Maintenance);
			return true;
		}
		catch (ApiRequestException) { return false; }
		catch (OperationCanceledException) when (_disposed) { return false; }
		finally { _reading = false; }
	}

	// arrival is stamped here, off the main thread the moment the task completes, so the round trip
	// is the request's own and not how long the main thread took to get around to it.
	private async Task<UniverseClockReading> MeasureAsync(long sent, Action<TimeSpan> arrived)
	{
		var result = await _gateway.ReadAsync(_stop.Token).ConfigureAwait(false);
		arrived(_time.GetElapsedTime(sent));
		return result;
	}

	public void Dispose()
	{
		if (_disposed) { return; }
		_disposed = true;
		_server.ResyncNeeded -= Resync;
		_stop.Cancel();
		_stop.Dispose();
	}

	/// <summary>
	/// Fire-and-forget; a resync asked for while a read is in flight is dropped by the _reading
	/// guard, not queued.
	/// </summary>
	private void Resync() => _ = ReadAsync();
}
