using System.Diagnostics;

namespace AlteTor.Update;

/// <summary>
/// Gives the installed bootstrapper the next launch and closes this process: the
/// bootstrapper is started with the arguments it reads, and closing the game is left to the
/// action the game hands in.
/// </summary>
public sealed class ProcessHandOver : IUpdateHandOver
{
    readonly Action _closeGame;

    public ProcessHandOver(Action closeGame)
    {
        _closeGame = closeGame ?? throw new ArgumentNullException(nameof(closeGame));
    }

    public void StartBootstrapper(string executable, IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrEmpty(executable, nameof(executable));
        ArgumentNullException.ThrowIfNull(arguments);
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        try
        {
            // Disposing releases only this process's handle; the bootstrapper keeps running.
            using var started = Process.Start(start)
                ?? throw new IOException($"The bootstrapper {executable} did not start.");
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // A file that cannot be launched is one that cannot be used.
            throw new IOException($"The bootstrapper {executable} could not be started.", error);
        }
    }

    public void CloseGame() => _closeGame();
}
