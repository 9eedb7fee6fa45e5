namespace AlteTor.App.Diagnostics;

/// <summary>
/// The identifier a client report carries, stored in the data folder. A reinstall or a
/// folder move issues a new one.
/// </summary>
internal static class InstallId
{
    public const string FileName = "install-id";

    /// <summary>
    /// The stored identifier, creating one on first use. Null when the file cannot be
    /// read: an identifier that is not there is not guessed.
    /// </summary>
    public static Guid? Get(string folder, Func<Guid> newId)
    {
        var path = Path.Combine(folder, FileName);
        if (File.Exists(path))
        {
            string text;
            try
            {
                text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Null rather than a new id, so an unreadable file is never overwritten with a
                // different identifier.
                return null;
            }

            // Trim accepts a trailing newline. Contents that do not parse fall through and are
            // replaced by a new id.
            if (Guid.TryParse(text.Trim(), out var existing))
            {
                return existing;
            }
        }

        var created = newId();
        AtomicFile.Write(path, System.Text.Encoding.UTF8.GetBytes(created.ToString()));
        return created;
    }
}
