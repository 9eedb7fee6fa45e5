using AlteTor.App.Performance;

namespace AlteTor.Game.Dev.Probes;

/// <summary>The probes <c>--probe=name</c> can start, by name.</summary>
/// <remarks>
/// The S-numbered probes carry their own names. The performance scenarios go by the classic's
/// names, each run under the load shape <see cref="PerformanceBudget"/> judges it as.
/// </remarks>
public static class StageProbes
{
    private static readonly Dictionary<string, Func<string, ProbeScript>> Probes = new(StringComparer.Ordinal)
    {
        ["s16a"] = folder => new PrecisionProbe { Folder = folder },
        ["s17"] = folder => new PanelsProbe { Folder = folder },
        ["s18a"] = folder => new ShipProbe { Folder = folder },
        ["s19"] = folder => new PopOutProbe { Folder = folder },
        ["startup"] = folder => new PerformanceScenario(ScenarioKind.Busy, "startup") { Folder = folder },
        ["collapse"] = folder => new PerformanceScenario(ScenarioKind.Watching, "collapse") { Folder = folder },
        ["orbit"] = folder => new PerformanceScenario(ScenarioKind.Quiet, "orbit") { Folder = folder },
        ["zoom"] = folder => new PerformanceScenario(ScenarioKind.Zoom, "zoom") { Folder = folder },
        ["expand"] = folder => new PerformanceScenario(ScenarioKind.Collapse, "expand") { Folder = folder },
    };

    /// <summary>The probes that build their own scene and need no shell under them.</summary>
    private static readonly HashSet<string> OwnScene = ["s16a", "s18a", "s19"];

    /// <summary>A new probe of that name, writing into <paramref name="folder"/> (the working
    /// folder when none is given); null for a name no probe has.</summary>
    public static ProbeScript? Create(string name, string? folder)
    {
        ArgumentNullException.ThrowIfNull(name);
        return Probes.TryGetValue(name, out var make) ? make(folder ?? Directory.GetCurrentDirectory()) : null;
    }

    /// <summary>Whether the named probe builds its own scene, so the run lays no shell under it.</summary>
    public static bool Standalone(string? name) => name is not null && OwnScene.Contains(name);
}
