using AlteTor.App.Performance;

namespace AlteTor.Game.Dev;

/// <summary>One instant of the start: milliseconds since the process started and since the engine
/// started, with the pipeline compilations counted by then.</summary>
public readonly record struct StartupMark(double ProcessMs, double EngineMs, PipelineCounts Pipelines);
