using System;

namespace AlteTor.App.Performance;

/// <summary>
/// Same-window CPU and GPU timings. CPU is this thread's span; GPU is the queue's.
/// </summary>
public readonly record struct ViewportTimes(double CpuMs, double GpuMs);

/// <summary>
/// What one render target drew: draw calls, objects and primitives.
/// </summary>
public readonly record struct RenderCounts(long DrawCalls, long Objects, long Primitives);

/// <summary>
/// What the process as a whole is doing.
/// </summary>
/// <param name="Loop">The loop timer.</param>
/// <param name="MainThreadMs">The main thread's accounted time; <c>null</c> where it is not available.</param>
/// <param name="EngineMs">The 3D engine's share, summed over the render targets.</param>
/// <param name="StageModelMs">The stage model's share.</param>
/// <param name="Memory">The memory reading.</param>
/// <param name="Gen0Collections">Generation 0 garbage collection count.</param>
/// <param name="Gen2Collections">Generation 2 garbage collection count.</param>
/// <param name="Pipelines">How many render targets each pipeline has.</param>
/// <param name="OrphanNodes">Cumulative child nodes the stage has created that no target has claimed.</param>
/// <param name="EngineOnRenderThread">Whether the engine's work runs on the render thread rather than the main thread.</param>
public sealed record ProcessMetrics(
    LoopSummary Loop,
    double? MainThreadMs,
    double EngineMs,
    double StageModelMs,
    MemoryReading Memory,
    int Gen0Collections,
    int Gen2Collections,
    PipelineCounts Pipelines,
    long OrphanNodes,
    bool EngineOnRenderThread)
{
    /// <summary>
    /// Main-thread time not spent on the stage model, nor on the engine when it runs on the main thread. Never negative;
    /// <see cref="double.NaN"/> when the main thread's time is unknown.
    /// </summary>
    public double RestMs => MainThreadMs is double mainThreadMs
        ? Math.Max(0d, mainThreadMs - StageModelMs - (EngineOnRenderThread ? 0d : EngineMs))
        : double.NaN;
}

/// <summary>
/// The per-window breakdown of the stage metrics.
/// </summary>
/// <param name="Id">The window's id.</param>
/// <param name="Width">The window's width.</param>
/// <param name="Height">The window's height.</param>
/// <param name="Stage">The stage summary.</param>
/// <param name="Window">This window as a whole.</param>
/// <param name="StageViewport">The 3D layer only.</param>
/// <param name="CanvasDrawCalls">The canvas's draw calls.</param>
/// <param name="Stage3D">What the 3D layer drew.</param>
public sealed record WindowMetrics(
    int Id,
    int Width,
    int Height,
    StageSummary Stage,
    ViewportTimes Window,
    ViewportTimes StageViewport,
    long CanvasDrawCalls,
    RenderCounts Stage3D);
