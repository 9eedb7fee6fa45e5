using System.Text;

namespace AlteTor.Bootstrap.Platform;

/// <summary>One file beside the launcher, UTF-8, no BOM: a tester's "something went wrong" is only
/// answerable if the last lines say why. Kept to 256 KiB, not history. Anything here must
/// stay write-only and failure-proof; no dependency on the game's settings or manager.</summary>
public sealed class BootstrapLog(string path, TimeProvider time)
{
	private static readonly UTF8Encoding Utf8 = new(false);

	public void Write(string line)
	{
		try
		{
			FileInfo file = new(path);
			// 262144 bytes is the 256 KiB cap.
			if (file.Exists && file.Length > 262144)
			{
				string text = File.ReadAllText(path, Utf8);
				// Keeps the text after the first newline past the midpoint, so no partial line
				// survives. For 300000 characters the search starts at 150000. With no newline,
				// start is 0 and the file is emptied.
				int start = text.IndexOf('\n', text.Length / 2) + 1;
				File.WriteAllText(path, start > 0 ? text[start..] : "", Utf8);
			}

			File.AppendAllText(path, $"{time.GetUtcNow():yyyy-MM-ddTHH:mm:ssZ} [{Environment.ProcessId}] {line}\n", Utf8);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// No writable folder: the diagnostic is lost, the game still starts.
		}
	}
}
