using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>Everything the <see cref="Bootstrapper"/> reads of the machine it runs on, wired once by
/// <see cref="Program"/>: the install root, the platform pieces and the channel this build follows.</summary>
public sealed record BootstrapEnvironment
{
	/// <summary>The install root's paths.</summary>
	public required InstallLayout Layout { get; init; }

	public required TimeProvider Time { get; init; }

	public required IInstallFiles Files { get; init; }

	/// <summary>The launcher's own executable: the game is told it, and a self-update replaces it.</summary>
	public required string Executable { get; init; }

	/// <summary>Where a line of the launcher's log goes.</summary>
	public required Action<string> Log { get; init; }

	/// <summary>The folder of versions that shipped with the download, one subfolder each; null for none.</summary>
	public string? Payload { get; init; }

	/// <summary>The key manifests are verified with; null verifies none.</summary>
	public MinisignPublicKey? Key { get; init; }

	/// <summary>Clears the download quarantine from a folder, where the platform sets one.</summary>
	public Action<string>? RemoveQuarantine { get; init; }

	public required IProcessWaiter Processes { get; init; }

	public required INativeDialogs Dialogs { get; init; }

	public required UpdateChannel Channel { get; init; }

	/// <summary>The bootstrapper format this launcher is (what <c>--version</c> prints).</summary>
	public required int FormatVersion { get; init; }

	/// <summary>The platform's target in the manifest's vocabulary: windows, linux or darwin.</summary>
	public required string Target { get; init; }

	public required IGameLauncher Launcher { get; init; }

	/// <summary>A new hello pipe name per launch.</summary>
	public required Func<string> NewHelloName { get; init; }

	/// <summary>The windowing driver asked for on the command line, or null.</summary>
	public DisplayDriver? DisplayDriver { get; init; }

	public required IGameFocus Focus { get; init; }

	public required IUrlOpener Urls { get; init; }

	/// <summary>The language the computer reports, or null.</summary>
	public required Func<string?> SystemLanguage { get; init; }
}
