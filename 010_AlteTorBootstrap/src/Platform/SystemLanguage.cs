using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlteTor.Bootstrap.Platform;

/// <summary>The tag the computer reports, or null. Only the prelaunch's own windows read it — the game's
/// language is its own setting.</summary>
public static class SystemLanguage
{
	/// <summary>
	/// These imports exist only on Windows. Elsewhere the load fails, and Read returns null through
	/// its catch.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetUserDefaultUILanguage")]
	private static extern ushort GetUserDefaultUILanguage();

	[DllImport("kernel32.dll", EntryPoint = "LCIDToLocaleName", CharSet = CharSet.Unicode)]
	private static extern int LCIDToLocaleName(uint locale, System.Text.StringBuilder name, int size, uint flags);

	/// <returns>A culture name such as "pt-BR", or null where the platform does not say.</returns>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "The language is cosmetic: every failure here must fall back to English, never keep the window from opening.")]
	public static string? Read()
	{
		try
		{
			// 85 is the Windows maximum locale name length (LOCALE_NAME_MAX_LENGTH), terminator
			// included.
			const int Capacity = 85;
			System.Text.StringBuilder name = new(Capacity);
			// The result counts the characters written and is 0 on failure. Flags 0 asks for no
			// special behaviour.
			return LCIDToLocaleName(GetUserDefaultUILanguage(), name, name.Capacity, 0u) > 0 ? name.ToString() : null;
		}
		catch (Exception exception) when (exception is Win32Exception or IOException or EntryPointNotFoundException or DllNotFoundException)
		{
			return null;
		}
	}
}
