namespace AlteTor.UpdateKit;

/// <summary>The renderer-fallback policy that never leaves an installation stuck.</summary>
/// <remarks>
/// A driver that fails is noted in the launch records; the next launch of the same version tries
/// that driver once more and then the next driver; a version that has never run is rolled back to
/// the previous version still on disk when its driver has run there; and if nothing is left to try,
/// the launch stops rather than relaunching a broken version.
/// A version that has run once is not rolled back from.
/// </remarks>
public static class LaunchPolicy
{
    /// <summary>The driver a version that has never run leads with.</summary>
    public static RenderingDriver FirstDriver(LaunchRecords records, IReadOnlyList<RenderingDriver> drivers)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(drivers);
        foreach (RenderingDriver candidate in drivers)
        {
            if (candidate.Name == records.Driver)
            {
                return candidate;
            }
        }
        // When the recorded driver is not offered, the first driver leads. An empty list throws
        // here.
        return drivers[0];
    }

    /// <summary>What to do when a launch fails, after its outcome has been recorded.</summary>
    /// <param name="previousComplete">Whether the previous version is still installed, complete, and of the same build as the platform it would run on.</param>
    /// <param name="drivers">Every driver the platform offers, first to last.</param>
    /// <param name="failed">The driver the failed launch used.</param>
    public static LaunchDecision AfterFailure(
        LaunchRecords records, CurrentPointer pointer, bool previousComplete,
        IReadOnlyList<RenderingDriver> drivers, RenderingDriver failed)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(drivers);
        ArgumentNullException.ThrowIfNull(failed);
        string version = pointer.Version;
        // The count already includes the failure just recorded, so one attempt means this was the
        // first failure.
        if (records.Of(version, failed.Name).Attempts <= 1)
        {
            // First failure of this version with this driver: relaunch with the same driver.
            return new LaunchDecision.Start(failed, null);
        }
        // Roll back only from a version that has never run, and only onto a previous version on
        // which the failed driver has already run.
        string? previous = previousComplete && pointer.Previous != version ? pointer.Previous : null;
        // A previous pointer naming the current version counts as none.
        if (previous is not null && !records.EverHelloed(version)
            && records.Of(previous, failed.Name).Hello)
        {
            return new LaunchDecision.Rollback(version, previous, failed);
        }
        // An unknown failed driver is treated as if it were first in the list. Example: with
        // d3d12, vulkan and opengl3, a vulkan failure tries opengl3 and then d3d12; offsets stop
        // before wrapping back to vulkan itself.
        int position = Math.Max(0, IndexOf(drivers, failed));
        // A driver that has failed twice is not tried a third time.
        for (int offset = 1; offset < drivers.Count; offset++)
        {
            RenderingDriver next = drivers[(position + offset) % drivers.Count];
            // Fewer than two attempts means the driver has been tried at most once on this
            // version.
            if (records.Of(version, next.Name).Attempts < 2)
            {
                return new LaunchDecision.Start(next, failed);
            }
        }
        // Every other driver has already failed twice. Previous may be null when no rollback
        // target exists.
        return new LaunchDecision.Repair(previous);
    }

    private static int IndexOf(IReadOnlyList<RenderingDriver> drivers, RenderingDriver driver)
    {
        for (int index = 0; index < drivers.Count; index++)
        {
            // Drivers are matched by name only, so two drivers with the same name but different
            // methods count as one.
            if (drivers[index].Name == driver.Name)
            {
                return index;
            }
        }
        return -1;
    }
}
