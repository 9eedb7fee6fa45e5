namespace AlteTor.Session.Vaults;

/// No keyring answers; the session falls back to a file only this user can read.
public sealed class SecretServiceUnavailableException(string message, Exception? innerException = null)
   : Exception(message, innerException);

/// The user refused the keyring's prompt, which is an answer: the session is not stored at all.
public sealed class SecretPromptDismissedException(string message) : Exception(message);
