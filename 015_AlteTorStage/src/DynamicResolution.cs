using System;
using System.Collections.Generic;

namespace AlteTor.Stage;

/// <summary>
/// Steps the render scale down the tier's ladder while frames are missing their slot,
/// and back up once they have been clean for a while.
/// </summary>
public sealed class DynamicResolution
{
    /// <summary>The frames the first rule looks back over.</summary>
    public const int Window = 120;

    /// <summary>The leak the first rule tolerates.</summary>
    public const double MissedShare = 0.05;

    /// <summary>Seconds two changes need between them.</summary>
    public const double SecondsBetweenChanges = 3.0;

    /// <summary>How long the frames must stay in time before the scale may go back up.</summary>
    public const double CleanSecondsToStepUp = 10.0;

    /// <summary>
    /// The share of the scale's own budget the GPU must be under before we restore it.
    /// A frame can miss its slot with neither processor at its limit (submission,
    /// synchronisation, a context switch), so clean frames alone are not licence to go
    /// up: going back up on them is what turns one slow frame into a pulse.
    /// </summary>
    public const double GpuRoomToStepUp = 0.7;

    private IReadOnlyList<double> steps;
    private int frames;
    private int lateCount;
    /// <summary>
    /// Ring of the last Window frames: slot frames % Window says whether that frame missed, and
    /// lateCount is always the number of true slots.
    /// </summary>
    private readonly bool[] late = new bool[Window];
    /// <summary>
    /// Negative infinity lets the very first change through without waiting out the spacing rule.
    /// </summary>
    private double lastChange = double.NegativeInfinity;
    /// <summary>
    /// NaN means no clean run is in progress; any missed frame puts it back to NaN.
    /// </summary>
    private double cleanSince = double.NaN;

    public DynamicResolution(IReadOnlyList<double> steps) => this.steps = Checked(steps);

    /// <summary>Which step the scale is on; 0 is full resolution.</summary>
    public int Step { get; private set; }

    /// <summary>The current scale.</summary>
    public double Scale => steps[Step];

    /// <summary>Start again on a new ladder, from the top.</summary>
    public void Restart(IReadOnlyList<double> steps)
    {
        this.steps = Checked(steps);
        Step = 0;
        lastChange = double.NegativeInfinity;
        // Restart also clears lastChange, so a new ladder may change step at once.
        Forget();
    }

    /// <summary>Record a finished frame.</summary>
    /// <param name="now">The render clock, in seconds.</param>
    /// <param name="intervalMs">The measured interval to the previous present.</param>
    /// <param name="periodMs">The refresh period.</param>
    /// <param name="gpuMs">The last frame's GPU time, or 0 if it is not reported.</param>
    /// <param name="gpuShareMs">The part of the refresh period the GPU may spend on one frame.</param>
    /// <returns>Whether the scale changed.</returns>
    public bool Observe(double now, double intervalMs, double periodMs, double gpuMs, double gpuShareMs)
    {
        bool missed = PresentationDeadline.Missed(intervalMs, periodMs);

        // Once the window is full, drop the frame leaving it before taking this one.
        int slot = frames % Window;
        // Only evict once the ring has wrapped; before that, the slot still holds a cleared false.
        if (frames >= Window && late[slot]) lateCount--;
        late[slot] = missed;
        frames++;

        if (missed)
        {
            lateCount++;
            cleanSince = double.NaN;
        }
        else if (double.IsNaN(cleanSince))
            cleanSince = now;

        // The spacing covers both directions, and the frame is still counted before returning.
        if (now - lastChange < SecondsBetweenChanges)
            return false;

        // Stepping down needs a full window. With 5% of 120, a 7th late frame among the last 120
        // drops one step. The last rung is a floor.
        if (frames >= Window && lateCount > MissedShare * Window && Step < steps.Count - 1)
        {
            Change(Step + 1, now);
            return true;
        }

        // A GPU time of 0, or NaN, counts as room, so without GPU timing the clean seconds alone
        // decide.
        bool gpuHasRoom = !(gpuMs > 0)
                          || gpuMs < GpuRoomToStepUp * gpuShareMs;
        if (Step > 0 && !double.IsNaN(cleanSince) && now - cleanSince >= CleanSecondsToStepUp
                     && gpuHasRoom)
        {
            Change(Step - 1, now);
            return true;
        }

        return false;
    }

    private void Change(int step, double now)
    {
        Step = step;
        lastChange = now;
        // Each new scale starts an empty window, so it needs 120 fresh frames before it can be
        // judged too slow.
        Forget();

        // Cleanliness is judged on the frames that matter: the ones rendered at this scale.
        cleanSince = now;
    }

    private void Forget()
    {
        Array.Clear(late);
        frames = 0;
        lateCount = 0;
        cleanSince = double.NaN;
    }

    private static IReadOnlyList<double> Checked(IReadOnlyList<double> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0)
            throw new ArgumentException("A stage needs at least one scale step.", nameof(steps));
        return steps;
    }
}
