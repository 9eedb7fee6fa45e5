using System.Diagnostics;

namespace AlteTor.Bootstrap.Platform;

/// <summary>How the game's process is started.</summary>
public static class GameLauncher
{
	/// <summary>The executable itself, without the shell, each argument kept whole, in its version folder.</summary>
	public static ProcessStartInfo Info(string executable, IReadOnlyList<string> arguments, string workingDirectory)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ProcessStartInfo info = new(executable) { UseShellExecute = false, WorkingDirectory = workingDirectory };
		foreach (string argument in arguments)
		{
			info.ArgumentList.Add(argument);
		}
		return info;
	}
}
