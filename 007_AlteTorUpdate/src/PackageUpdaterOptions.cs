using AlteTor.Api.Updates;
using AlteTor.Core.Logging;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

public sealed record PackageUpdaterOptions(
    HttpClient Api,
    IGameUpdateFeed Feed,
    UpdateChannel Channel,
    UpdatePlatform? Platform,
    string RunningVersion,
    GameArguments? Launch,
    IUpdateHandOver HandOver,
    TimeProvider Time,
    ClientLog Log)
{
    /// <summary>
    /// The form the game's host writes: the launch the installed bootstrapper gave (null when none
    /// did), how to hand over, its clock and its log.
    /// </summary>
    public PackageUpdaterOptions(HttpClient api, IGameUpdateFeed feed, UpdateChannel channel, UpdatePlatform? platform,
        string runningVersion, IUpdateHandOver handOver, TimeProvider clock, ClientLog log, GameArguments? installedBy)
        : this(api, feed, channel, platform, runningVersion, installedBy, handOver, clock, log)
    {
    }

    /// <summary>
    /// Optional, set by initializer. DeltaDownloader treats a null disk or partial-file opener as a
    /// call for its own default.
    /// </summary>
    public IDiskSpace? Disk { get; init; }
    public Func<string, Stream>? OpenPartial { get; init; }
    public Func<string, bool>? CanWrite { get; init; }
    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
