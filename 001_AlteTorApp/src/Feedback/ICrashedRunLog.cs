using System.Collections.Generic;

namespace AlteTor.App.Feedback;

/// <summary>The log of a run that ended in a crash.</summary>
public interface ICrashedRunLog
{
    /// <summary>The last lines of that run's log.</summary>
    IReadOnlyList<string> LastLines();
}
