/*
 * Reads the public universe clock through the shared caller and turns the generated clock response
 * into the core's reading record. The generated client is built on the HTTP client passed in, not
 * on an authenticated pipeline. The pause reason goes back to its wire name, and a maintenance
 * window is flattened into a record that carries both of its localized messages.
 */
using AlteTor.Contracts.Api;
using AlteTor.Core;

namespace AlteTor.Api.Clock;

/// <summary>
/// The anonymous clock surface in production. Pipeline-less on purpose: no bearer,
/// no refresh — the clock is public.
/// </summary>
public sealed class HttpUniverseClockGateway : IUniverseClockGateway
{
    private readonly UniverseClient _client;
    private readonly ApiCaller _caller;

    public HttpUniverseClockGateway(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);
        // Responses are read as strings, so a failure keeps its body text in the generated
        // exception, the same setting the company gateway relies on when it parses refusals.
        _client = new UniverseClient(anonymous) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async Task<UniverseClockReading> ReadAsync(CancellationToken cancel)
    {
        var clock = await _caller.CallAsync(token => _client.GetUniverseClockAsync(token), cancel)
            .ConfigureAwait(false);
        // A missing reason or maintenance window stays null in the reading, and the window's
        // English and pt-BR messages are both kept for the screen to choose from.
        return new UniverseClockReading(
            clock.Ut,
            clock.ServerTime,
            clock.Paused,
            clock.Reason is { } reason ? TolerantEnumConverter<UniversePauseReason>.WireName(reason) : null,
            clock.Maintenance is { } window
                ? new MaintenanceWindow(
                    window.Id,
                    window.StartsAt,
                    window.ExpectedEndAt,
                    window.StartedAt,
                    window.Message.En,
                    window.Message.PtBR)
                : null);
    }
}
