/*
 * Identifies a game-data catalog version by hash and source, with an optional activation time. Of
 * turns a realtime version frame into the same shape the gateway returns from its HTTP read.
 */
using System;
using AlteTor.Contracts.Api;
using AlteTor.Contracts.Realtime;

namespace AlteTor.Api.GameData;
public sealed record GameDataVersion(string Hash, GameDataSource Source, long? ActivatedUt)
{
    /// <summary>The realtime catalog-version frame as this client sees it.</summary>
    public static GameDataVersion Of(GameDataVersionPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Sources other than Seed or Published become -1 instead of throwing, so a frame with a
        // newer source still yields a version.
        GameDataSource source = payload.Source switch
        {
            GameDataVersionPayloadSource.Seed => GameDataSource.Seed,
            GameDataVersionPayloadSource.Published => GameDataSource.Published,
            _ => (GameDataSource)(-1),
        };
        // Hash and ActivatedUt pass through unchanged, and ActivatedUt stays null when the frame
        // has none.
        return new GameDataVersion(payload.Hash, source, payload.ActivatedUt);
    }
}
