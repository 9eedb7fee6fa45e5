using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using AlteTor.Bootstrap.Platform;
using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>The native prelaunch wires the platform pieces to the <see cref="Bootstrapper"/> and never holds
/// a decision of its own. Every failure is an exit code, not an exception that escapes.</summary>
public static partial class Program
{
	public static async Task<int> Main(string[] args)
	{
		ArgumentNullException.ThrowIfNull(args);
		// Only a lone argument matches; "--version" followed by anything else goes to the normal
		// parser.
		if (args is [ "--version" ])
		{
			await Console.Out.WriteLineAsync(1.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
			return 0;
		}

		if (args is [ "--layout", string layoutRoot ])
		{
			// The one contract with the export: these are the paths the game computes for itself, and the
			// build's own version check refuses to ship if they drift apart.
			InstallLayout layout = new(layoutRoot);
			// Three lines, in this fixed order, so a reader can take them by position.
			await Console.Out.WriteLineAsync(layout.CurrentPointer).ConfigureAwait(false);
			await Console.Out.WriteLineAsync(layout.Versions).ConfigureAwait(false);
			await Console.Out.WriteLineAsync(layout.Downloads).ConfigureAwait(false);
			return 0;
		}

		BootstrapCommand? command = BootstrapCommand.Parse(args);
		if (command is null)
		{
			await Console.Error.WriteLineAsync("Usage: AlteTor [--apply <version> [--wait-pid <pid>] [--relaunch]] [--install-root=<path>] [--display-driver wayland]").ConfigureAwait(false);
			// 64 is the conventional usage-error exit status (EX_USAGE).
			return 64;
		}

		// Resolved once. An unknown or absent key falls back to the development feed.
		UpdateChannel channel = UpdateChannel.Named(Channel()) ?? UpdateChannels.Development;
		// Nothing ever cancels: both paths run to completion, and their result is the exit code.
		Bootstrapper bootstrapper = new(Environment(command, channel));
		return command.Apply is { } version
			? await bootstrapper.ApplyAsync(version, command.WaitForProcess, command.Relaunch, CancellationToken.None).ConfigureAwait(false)
			: await bootstrapper.StartAsync(CancellationToken.None).ConfigureAwait(false);
	}

	private static string? Channel()
	{
		// The first metadata entry with this key wins.
		foreach (AssemblyMetadataAttribute metadata in typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
		{
			if (metadata.Key == "AlteTorChannel")
			{
				return metadata.Value;
			}
		}

		return null;
	}

	/// <summary>Clears macOS's quarantine attribute from a folder: a launcher sitting in Downloads otherwise greets the
	/// user with Gatekeeper's "unidentified developer" wall.</summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "One stubborn file keeps its quarantine: not worth refusing a game that can still be played.")]
	private static void RemoveQuarantine(string folder)
	{
		try
		{
			// Without the shell, xattr is found on the PATH, and each list entry stays one
			// argument even when the path has spaces.
			ProcessStartInfo info = new("xattr") { UseShellExecute = false };
			info.ArgumentList.Add("-dr");
			info.ArgumentList.Add("com.apple.quarantine");
			info.ArgumentList.Add(folder);
			using Process? xattr = Process.Start(info);
			// Waits, so that the attribute is gone before the caller goes on to use the folder.
			// Where xattr does not exist, Start throws and the catch ignores it.
			xattr?.WaitForExit();
		}
		catch (Exception exception) when (exception is Win32Exception or IOException)
		{
		}
	}
}
