using AlteTor.Contracts.Api;

namespace AlteTor.Api.Updates;

/// <summary>
/// A consulta da actualização do jogo em cima de <see cref="ApiCaller"/>,
/// com um cliente anónimo.
/// </summary>
public sealed class HttpGameUpdateFeed : IGameUpdateFeed
{
    private readonly ClientReleaseClient _client;
    private readonly ApiCaller _caller;

    /// <summary><paramref name="anonymous"/> é o cliente que não leva cabeçalho nenhum.</summary>
    public HttpGameUpdateFeed(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);

        // Built over the anonymous client, so this check needs no login.
        _client = new ClientReleaseClient(anonymous);
        _caller = caller;
    }

    public async Task<GameUpdateOffer?> LatestAsync(
        string target,
        string arch,
        string currentVersion,
        CancellationToken cancel)
    {
        GameUpdateDto offer;
        // A 204 arrives here as ApiRequestException and means there is no newer release, so it
        // returns null. Every other status or failure propagates.
        try
        {
            // O tempo limite próprio da consulta de actualização.
            offer = await _caller
                .CallAsync(
                    token => _client.GetGameUpdateAsync(target, arch, currentVersion, token),
                    cancel,
                    timeout: ApiCaller.UpdateCheckTimeout)
                .ConfigureAwait(false);
        }
        catch (ApiRequestException error) when (error.Status == 204)
        {
            // Nenhuma release mais alta, busca então vazia, sem movimento.
            return null;
        }

        // Fields are copied one to one, and the manifest signature is carried as received.
        return new GameUpdateOffer(offer.Version, offer.Notes, offer.PublishedAt, offer.ManifestUrl, offer.ManifestSignature);
    }
}

/// <summary>Uma release mais alta que a instalada, já com a assinatura do manifesto à mão.</summary>
public sealed record GameUpdateOffer(
    string Version,
    string Notes,
    DateTimeOffset PublishedAt,
    string ManifestUrl,
    string ManifestSignature);
