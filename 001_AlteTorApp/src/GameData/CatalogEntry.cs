using System.Collections.Generic;

namespace AlteTor.App.GameData;

/// <summary>Where the reading stands. Idle: nothing acquired has ever loaded. Ready: the catalogue is in hand.</summary>
public enum GameDataLoad { Idle, Loading, Ready, Failed }

/// <summary>
/// The app-data cache of catalogues; the app supplies an implementation that knows how to write a file.
/// </summary>
public interface IGameDataCache
{
    /// <summary>The JSON catalogue stored under the set's hash, or null if absent.</summary>
    string? Load(string hash);

    /// <summary>Persist it under that hash.</summary>
    void Save(string hash, string catalog);

    /// <summary>Keep these entries and remove the rest (the hashes the current set names).</summary>
    void Keep(IReadOnlyCollection<string> hashes);
}
