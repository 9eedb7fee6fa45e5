using AlteTor.App.Feedback;

namespace AlteTor.Game.Feedback;

/// <summary>The log of the run that ended abnormally before this one, or nothing when it ended cleanly.</summary>
internal sealed class LastCrashLog(AppHost host) : ICrashedRunLog
{
    /// <inheritdoc />
    public IReadOnlyList<string> LastLines() => host.LastCrash?.LogLines ?? [];
}
