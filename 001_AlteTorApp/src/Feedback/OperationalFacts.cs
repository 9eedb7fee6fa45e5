using System.Globalization;
using AlteTor.App.Performance;
using AlteTor.Api;
using AlteTor.Core;
using AlteTor.Realtime;
using AlteTor.Session;
using AlteTor.Universe;

namespace AlteTor.App.Feedback;

/// <summary>What the running app measured over a session, read straight from its own instruments rather than asked for.</summary>
/// <remarks>
/// A report that states what the application did over the last stretch is worth more than one relying on what somebody says from
/// memory: how fast frames were produced, how much the collector cost, and what memory the process held. Frame-time figures are
/// absent where they were not measured - never a zero standing in for one.
/// </remarks>
/// <param name="Seconds">Window the figures were measured over.</param>
/// <param name="FramesDrawn">Frames produced in the window.</param>
/// <param name="FrameP50Ms">Median frame time, in milliseconds, where frames were measured.</param>
/// <param name="FrameP95Ms">95th-percentile frame time, in milliseconds.</param>
/// <param name="FrameP99Ms">99th-percentile frame time, in milliseconds.</param>
/// <param name="FrameWorstMs">Worst frame time, in milliseconds.</param>
/// <param name="MissedDeadlines">Frames that overran their deadline.</param>
/// <param name="Hitches">Frames long enough to be felt.</param>
/// <param name="GcPauseMs">Time garbage collection stole, in milliseconds.</param>
/// <param name="GcPauseMaxMs">Longest single collector pause, in milliseconds.</param>
/// <param name="Viewports">Viewports the session was drawing across, and what each cost.</param>
/// <param name="MemoryMb">Working set, in megabytes.</param>
/// <param name="ManagedMb">Managed heap, in megabytes.</param>
/// <param name="ProcessMb">Whole process, in megabytes.</param>
/// <param name="StageRate">The stage's content turnover.</param>
public sealed record PerformanceFacts(
    double Seconds,
    int FramesDrawn,
    double? FrameP50Ms,
    double? FrameP95Ms,
    double? FrameP99Ms,
    double? FrameWorstMs,
    int MissedDeadlines,
    int Hitches,
    double GcPauseMs,
    double GcPauseMaxMs,
    IReadOnlyList<ViewportTime> Viewports,
    double MemoryMb,
    double ManagedMb,
    double ProcessMb,
    string? StageRate)
{
    /// <summary>Builds the record from what the frame loop measured.</summary>
    public static PerformanceFacts Of(
        LoopSummary frames,
        IReadOnlyList<ViewportTime> viewports,
        double memoryMb,
        double managedMb,
        double processMb,
        string? stageRate)
    {
        // Fails at the call with the argument's name, before any field is read, rather than with a
        // NullReferenceException partway through building the record.
        ArgumentNullException.ThrowIfNull(frames);
        // Only the four frame-time figures pass through Known, so an infinite or NaN percentile
        // becomes null. Counts, GC figures and memory are copied as given. FrameMaxMs lands in
        // FrameWorstMs.
        return new PerformanceFacts(
            frames.Seconds,
            frames.Drawn,
            Known(frames.FrameP50Ms),
            Known(frames.FrameP95Ms),
            Known(frames.FrameP99Ms),
            Known(frames.FrameMaxMs),
            frames.MissedDeadlines,
            frames.Hitches,
            frames.GcPauseMs,
            frames.GcPauseMaxMs,
            viewports,
            memoryMb,
            managedMb,
            processMb,
            stageRate);
    }

    /// <summary>Reads a diagnostics figure that is genuinely known - infinite and unmeasured never count as figures.</summary>
    private static double? Known(double value) => double.IsFinite(value) ? value : null;
}

/// <summary>What the application could tell about its own network connection, and how it behaved.</summary>
/// <param name="Realtime">How the realtime stream stood when the report on it was filled.</param>
/// <param name="SignedIn">Whether the client was signed in to the backend.</param>
/// <param name="ApiLatencyP50Ms">How long an ordinary request to the backend took, in milliseconds, where a request has completed.</param>
/// <param name="Reconnections">How many times the stream had to be re-established.</param>
public sealed record NetworkFacts(
    string Realtime,
    bool SignedIn,
    double? ApiLatencyP50Ms,
    int Reconnections);

/// <summary>The stable identifier a report shows in place of an enumeration's own name.</summary>
public static class FactCodes
{
    /// <summary>The enumeration's member name with its first letter lowered.</summary>
    public static string Of<T>(T value) where T : struct, Enum
    {
        // For a value with no named member, ToString gives its number, such as "7", and lowering
        // leaves it unchanged. A combined flags value gives "A, B", and only the first letter of
        // the whole string is lowered.
        string name = value.ToString();
        // The invariant culture makes the code the same on every machine; a Turkish locale would
        // otherwise lower "I" to a dotless "ı". For example, "HttpError" becomes "httpError". The
        // length check keeps name[0] from being read on an empty string.
        return name.Length == 0 ? name : string.Concat(char.ToLower(name[0], CultureInfo.InvariantCulture), name[1..]);
    }
}
