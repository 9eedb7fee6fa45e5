using System.Runtime.InteropServices;

namespace AlteTor.Bootstrap.Platform;

/// <summary>Win32 <c>MessageBox</c>. No P/Invoke source generator. <c>MB_SETFOREGROUND</c>: the caller is
/// itself a new process, so without it the box opens behind the window that spawned us — exactly when the
/// user was just told to do something.</summary>
public sealed class NativeDialogs : INativeDialogs
{
	/// <summary>
	/// Ask is true only on IDYES (6). Any other result, including 0 when the box cannot be shown,
	/// reads as no.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
	private static extern int MessageBoxW(nint window, string text, string caption, uint type);

	/// <inheritdoc />
	public bool Ask(string title, string message, string question, string yes, string no)
	{
		try
		{
			return MessageBoxW(nint.Zero, message + "\n\n" + question, title, 0x00000004u /* MB_YESNO */ | 0x00000030u /* MB_ICONWARNING */ | 0x00010000u /* MB_SETFOREGROUND */ | 0x00040000u /* MB_TOPMOST */) == 6 /* IDYES */;
		}
		catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
		{
			// No user32 here: the box cannot be shown.
			return false;
		}
	}
}
