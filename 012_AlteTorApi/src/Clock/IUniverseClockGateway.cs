namespace AlteTor.Api.Clock;

/// <summary>
/// Read as a pair, never combined into one instant here: the caller decides which reading
/// counts.
/// </summary>
public interface IUniverseClockGateway
{
    Task<UniverseClockReading> ReadAsync(CancellationToken cancel);
}
