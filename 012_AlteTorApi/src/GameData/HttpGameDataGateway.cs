using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Contracts.Api;

namespace AlteTor.Api.GameData;

/// <summary>
/// <see cref="IGameDataGateway"/> over <see cref="GameDataClient"/>: the branch showcase and the
/// versioned catalog the game ships. Reads go through <see cref="ApiCaller"/> - the shared
/// retry + status -> AppError translation - and land as the client's own card and bundle shapes.
/// </summary>
public sealed class HttpGameDataGateway : IGameDataGateway
{
    private readonly GameDataClient _client;
    private readonly ApiCaller _caller;

    public HttpGameDataGateway(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);

        _client = new GameDataClient(anonymous) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BranchCard>> BranchesAsync(CancellationToken cancel)
    {
        BranchCardsDto cards = await _caller
            .CallAsync(token => _client.ListBranchCardsAsync(token), cancel)
            .ConfigureAwait(false);

        // Cards keep the server's order. Each nested list is copied into a new collection, so the
        // result shares no list with the DTO.
        return
        [
            .. cards.Branches.Select(card => new BranchCard(
                card.Id,
                NameOf(card.Name),
                NameOf(card.Stage),
                [.. card.Buildings.Select(building => new BranchBuilding(building.Id, NameOf(building.Name), building.Count))],
                new BranchShip(card.Ship.Id, NameOf(card.Ship.Name)),
                [.. card.StarterStock.Select(stock => new BranchStock(stock.Item, NameOf(stock.Name), stock.Quantity, stock.Unit == ItemUnit.Tonnes))],
                NameOf(card.Food),
                NameOf(card.Sentence))),
        ];
    }

    /// <inheritdoc />
    public async Task<GameDataVersion> CurrentAsync(CancellationToken cancel)
    {
        GameDataVersionDto current = await _caller
            .CallAsync(token => _client.GetCurrentGameDataAsync(token), cancel)
            .ConfigureAwait(false);

        // The DTO's source is passed through as is, unlike the realtime path in
        // GameDataVersion.Of, which remaps it.
        return new GameDataVersion(current.Hash, current.Source, current.ActivatedUt);
    }

    /// <inheritdoc />
    public async Task<string> BundleAsync(string hash, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(hash);

        GameDataBundleContentDto bundle = await _caller
            .CallAsync(token => _client.GetGameDataBundleAsync(hash, token), cancel)
            .ConfigureAwait(false);

        // The hash must match exactly (ordinal, case-sensitive). The catalog must also be a JSON
        // object, so a missing, null, array or scalar catalog is rejected too.
        if (!string.Equals(bundle.Hash, hash, StringComparison.Ordinal)
            || bundle.Catalog is not JsonElement catalog
            || catalog.ValueKind != JsonValueKind.Object)
        {
            // A bundle for a hash the caller never asked about is not an answer this client can
            // use - surface it as the failure it is rather than caching the wrong entry.
            throw new ApiRequestException(new Core.AppError("UNKNOWN", null, "Not the bundle asked for"));
        }

        // This is the element's original JSON text, not a re-serialization, so its formatting
        // stays as received.
        return catalog.GetRawText();
    }

    /// <summary>The owned card's name, falling back to an honest empty rather than forging a label for a missing translation.</summary>
    private static LocalizedName NameOf(LocalizedTextDto? text) => new(
        text?.En ?? "",
        text?.PtBR ?? "");

}
