using AlteTor.Bootstrap.Platform;
using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

public static partial class Program
{
	/// <summary>The bootstrapper format this launcher is: what <c>--version</c> prints.</summary>
	private const int FormatVersion = 1;

	/// <summary>
	/// The platform pieces for this machine. The install root is <c>--install-root=</c>, else the launcher's own
	/// folder; the versions that shipped with the download sit in its <c>payload</c> folder, and its log beside it.
	/// The channel's key verifies manifests; a channel without one takes <c>--update-key=</c>.
	/// </summary>
	internal static BootstrapEnvironment Environment(BootstrapCommand command, UpdateChannel channel)
	{
		string folder = AppContext.BaseDirectory;
		TimeProvider time = TimeProvider.System;
		Action<string> log = new BootstrapLog(Path.Combine(folder, "bootstrap.log"), time).Write;
		return new BootstrapEnvironment
		{
			Layout = new InstallLayout(command.InstallRoot ?? folder),
			Time = time,
			Files = new DiskInstallFiles(),
			Executable = System.Environment.ProcessPath ?? Path.Combine(folder, "AlteTor.Bootstrap"),
			Log = log,
			Payload = Path.Combine(folder, "payload"),
			Key = channel.Key ?? CommandKey(command.UpdateKey, log),
			RemoveQuarantine = OperatingSystem.IsMacOS() ? RemoveQuarantine : null,
			Processes = new ProcessWaiter(),
			Dialogs = new NativeDialogs(),
			Channel = channel,
			FormatVersion = FormatVersion,
			Target = OperatingSystem.IsWindows() ? UpdatePlatform.WindowsTarget
				: OperatingSystem.IsMacOS() ? UpdatePlatform.MacTarget
				: UpdatePlatform.LinuxTarget,
			Launcher = new ProcessGameLauncher(time),
			NewHelloName = LocalPipe.NewHelloName,
			DisplayDriver = command.DisplayDriver,
			Focus = new PipeGameFocus(),
			Urls = new UrlOpener(),
			SystemLanguage = SystemLanguage.Read,
		};
	}

	/// <summary>The key given on the command line; one that is not a key is logged and verifies nothing.</summary>
	private static MinisignPublicKey? CommandKey(string? line, Action<string> log)
	{
		if (string.IsNullOrEmpty(line))
		{
			return null;
		}
		try
		{
			return MinisignPublicKey.Parse(line);
		}
		catch (FormatException exception)
		{
			log("--update-key is not a minisign key: " + exception.Message);
			return null;
		}
	}
}
