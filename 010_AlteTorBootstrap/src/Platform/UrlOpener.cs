using System.ComponentModel;
using System.Diagnostics;

namespace AlteTor.Bootstrap.Platform;

/// <summary>Bootstrap only: the game opens links through Godot (<c>OS.shell_open</c>). <c>UseShellExecute</c>
/// hands the URL to the OS handler.</summary>
public sealed class UrlOpener : IUrlOpener
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "A Linux box without a handler is normal; the address goes to stderr.")]
	public void Open(string url)
	{
		// With the shell, the URL is treated as the thing to open, and the OS picks its handler.
		ProcessStartInfo info = new(url) { UseShellExecute = true };
		// Start may return null when an already-running handler takes the URL. That is still a
		// success.
		try
		{
			using Process? process = Process.Start(info);
		}
		catch (Exception exception) when (exception is Win32Exception or IOException)
		{
			// Unhandled URI scheme (Linux without a handler): the address goes to stderr instead.
			Console.Error.WriteLine(url);
		}
	}
}
