using AlteTor.Core.Logging;
using Tmds.DBus.Protocol;

namespace AlteTor.Session.Vaults;

/// <summary>
/// A Session's token store: a file in its own data directory, protected on Windows, and on Linux
/// the system Secret Service with the file as a fallback (<see cref="LinuxTokenVault"/> decides).
/// </summary>
public static class TokenVaults
{
	/// <summary>
	/// Every system uses this one name, so the Windows file and the Linux fallback file share it.
	/// </summary>
	public const string FileName = "session-token";

	/// <summary>Picks the store for the running operating system.</summary>
	public static ITokenVault ForThisSystem(string userDataDir, string applicationId, string label, ClientLog log, TimeProvider time)
	{
		ArgumentException.ThrowIfNullOrEmpty(userDataDir);

		var path = Path.Combine(userDataDir, FileName);

		if (OperatingSystem.IsWindows())
		{
			// On Windows the file holds the token protected through DPAPI.
			return new FileTokenVault(path, new DpapiTokenProtector(), log);
		}

		if (OperatingSystem.IsLinux())
		{
			// The attributes are what this Session's own items are searched by.
			return new LinuxTokenVault(
				new SecretServiceClient(DBusAddress.Session, new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["application"] = applicationId
				}, label, time),
				new FileTokenVault(path, null, log),
				log);
		}

		// On other systems the file is written with no protector.
		return new FileTokenVault(path, null, log);
	}
}
