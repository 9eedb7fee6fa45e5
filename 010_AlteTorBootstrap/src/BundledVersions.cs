using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>Installs the versions that shipped inside the download. A bundled version is installed only
/// when it is newer than the newest version already installed, so a reinstall never downgrades the game.</summary>
public static class BundledVersions
{
	/// <returns>The versions installed. A version that fails gets no complete marker, and its folder is
	/// removed again.</returns>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "Every install-root failure is just one game open that is skipped: the game picks what is installed either way.")]
	public static IReadOnlyList<string> Seed(string payload, InstallLayout layout, MinisignPublicKey? key,
		IInstallFiles files, TimeProvider time, Action<string> removeQuarantine, Action<string> log)
	{
		ArgumentNullException.ThrowIfNull(layout);
		ArgumentNullException.ThrowIfNull(files);
		ArgumentNullException.ThrowIfNull(removeQuarantine);
		ArgumentNullException.ThrowIfNull(log);
		List<string> installed = [];
		// Each subfolder of the payload is one candidate version. No folders means nothing is
		// installed and the list comes back empty.
		IReadOnlyList<string> folders = files.Folders(payload);
		if (folders.Count == 0)
		{
			return installed;
		}

		// `current` and every term recorded in installed.json count as installed, as everywhere else.
		IReadOnlyList<string> installedVersions = new PointerSwitch(layout, time, files).CompleteVersions();
		foreach (string version in folders)
		{
			string source = Path.Combine(payload, version);
			// A folder whose name is not a valid version is skipped without a log line.
			if (!PackageVersion.IsValid(version))
			{
				continue;
			}

			// Never fall back: a bundled folder that is not newer than what is already installed is left out,
			// so the files the installer laid beside the game are only ever replaced by something newer — a
			// reinstall over a future version must not downgrade it.
			if (installedVersions.Count > 0 && !PackageVersion.IsNewer(version, installedVersions[0]))
			{
				continue;
			}

			// A failure names the version and never stops the rest.
			string target = layout.VersionFolder(version);
			try
			{
				// Clears any leftover from an earlier attempt, so the copy starts from an empty
				// folder.
				files.DeleteFolder(target);
				Copy(files, source, target);
				removeQuarantine(target);
				// Verification comes before the marker: writing the marker first would mark a
				// folder complete that might be rejected.
				InstalledVersion.ReadIntact(layout, version, key);
				files.WriteFlushed(layout.CompleteMarker(version), version);
				installed.Add(version);
				log($"Installed the bundled version {version}.");
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PackageRejectedException)
			{
				// A folder that failed verification may already be sitting under its final name.
				log($"The bundled version {version} could not be installed: {exception.Message}");
				try
				{
					files.DeleteFolder(target);
				}
				catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
				{
					// Left in the versions folder, without a complete marker.
				}
			}
		}

		return installed;
	}

	private static void Copy(IInstallFiles files, string from, string to)
	{
		files.CreateFolder(to);
		foreach (string file in files.Files(from))
		{
			// The payload's own marker is never copied; a folder is marked complete here only
			// after it passes verification.
			if (file != ".complete")
			{
				files.Copy(Path.Combine(from, file), Path.Combine(to, file));
			}
		}

		foreach (string folder in files.Folders(from))
		{
			Copy(files, Path.Combine(from, folder), Path.Combine(to, folder));
		}
	}
}
