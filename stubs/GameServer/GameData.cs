// A stand-in for the game's backend: the game-data distribution — the branch showcase, the bundle the
// branch is on now, and each bundle by its hash. It ships with one seed bundle (data/catalog.json).
using System.Security.Cryptography;
using System.Text.Json;
using AlteTor.Contracts;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>Every bundle by its hash: the SHA-256 of its document's bytes, in lower-case hex.</summary>
    public Dictionary<string, JsonElement> GameDataBundles { get; } = new(StringComparer.Ordinal);

    /// <summary>The bundle the branch is on now.</summary>
    public GameDataVersionDto CurrentGameData { get; set; } = new();

    /// <summary>The branch showcase, as data/branches.json holds it.</summary>
    public BranchCardsDto Branches { get; set; } = Resource<BranchCardsDto>("branches.json");

    /// <summary>Keeps a bundle under its hash, and answers the hash.</summary>
    public string AddBundle(byte[] document)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(document));
        using var parsed = JsonDocument.Parse(document);
        GameDataBundles[hash] = parsed.RootElement.Clone();
        return hash;
    }

    internal static byte[] ResourceBytes(string name)
    {
        using var stream = typeof(GameState).Assembly.GetManifestResourceStream(name)!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    private static T Resource<T>(string name) => JsonSerializer.Deserialize<T>(ResourceBytes(name), Wire.Options)!;
}

public sealed partial class GameServerApp
{
    private static void MapGameData(WebApplication app, GameState state)
    {
        lock (state.Gate)
            state.CurrentGameData = new GameDataVersionDto { Hash = state.AddBundle(GameState.ResourceBytes("catalog.json")), Source = GameDataSource.Seed };

        var gameData = app.MapGroup("/v1/gamedata");

        gameData.MapGet("/branches", () =>
        {
            lock (state.Gate) return Json(state.Branches);
        });

        gameData.MapGet("/current", () =>
        {
            lock (state.Gate) return Json(state.CurrentGameData);
        });

        gameData.MapGet("/bundles/{hash}", (string hash) =>
        {
            lock (state.Gate)
                return state.GameDataBundles.TryGetValue(hash, out var catalog)
                    ? Json(new GameDataBundleContentDto { Hash = hash, Catalog = catalog })
                    : Refuse(404, "NOT_FOUND", "No bundle has this hash.");
        });
    }
}
