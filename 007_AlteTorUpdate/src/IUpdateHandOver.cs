namespace AlteTor.Update;

/// <summary>
/// The hand-over: the game's own process starts the installed bootstrapper with the
/// arguments for the next launch and then closes. It is a seam, so the real one — which starts
/// a process — stays out of reach of a test run.
/// </summary>
public interface IUpdateHandOver
{
    /// <summary>Starts the installed bootstrapper with the given arguments.</summary>
    void StartBootstrapper(string executable, IReadOnlyList<string> arguments);

    /// <summary>
    /// Closes this process — and with it the game: the relaunch is of the game, so the wait
    /// inside the bootstrapper must find it gone.
    /// </summary>
    void CloseGame();
}
