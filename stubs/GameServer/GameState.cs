// A stand-in for the game's backend: the core of its in-memory world. Each area keeps its own part of
// the state in its own file, beside its routes.
using System.Buffers.Text;
using System.Security.Cryptography;

namespace AlteTor.Stubs.GameServer;

/// <summary>
/// The stand-in's whole world, in memory and behind one lock. A test reaches it through
/// <see cref="GameServerApp.State"/>: the codes a person would get by mail, and what only a test may set.
/// </summary>
public sealed partial class GameState(TimeProvider time, ILogger log)
{
    /// <summary>Held while any part of the state is read or changed.</summary>
    public Lock Gate { get; } = new();

    public TimeProvider Time { get; } = time;

    internal ILogger Log { get; } = log;

    /// <summary>Clients reporting an older version are refused with 426; null lets every version in.</summary>
    public string? RequiredClientVersion { get; set; }

    /// <summary>The newest client version, named in a 426 refusal.</summary>
    public string? LatestClientVersion { get; set; }

    internal DateTimeOffset Now => Time.GetUtcNow();

    /// <summary>A random token of the given number of bytes, base64url.</summary>
    internal static string Token(int bytes = 32) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>A random code of digits, as a person would type it from a mail.</summary>
    internal static string Digits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
}
