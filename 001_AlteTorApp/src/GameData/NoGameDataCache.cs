using System.Collections.Generic;

namespace AlteTor.App.GameData;

/// <summary>The offline client's cache, and the honest one: there is no download to lose and no
/// session to protect, so nothing is kept and every catalogue read comes back empty — which the
/// screen already says plainly. It is <i>a</i> cache precisely so one fetcher serves both clients.</summary>
public sealed class NoGameDataCache : IGameDataCache
{
    /// <summary>
    /// Always a miss, so every catalogue is fetched again; Save and Keep discard their input.
    /// </summary>
    public string? Load(string hash) => null;

    public void Save(string hash, string catalog)
    {
    }

    public void Keep(IReadOnlyCollection<string> hashes)
    {
    }
}
