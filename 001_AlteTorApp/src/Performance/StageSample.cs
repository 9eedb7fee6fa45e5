using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>One of the stage's ticks: how long ago its previous one was, whether that tick was rendered, the rate and
/// the period the tick set itself at, the content scale it reached, and what its model took.</summary>
public readonly record struct StageSample(
    double IntervalMs,
    bool Rendered,
    StageRate Rate,
    double PeriodMs,
    double Scale,
    double ModelMs);
