/*
 * Stores the session in one file, passed through an optional ITokenProtector. A write goes to a
 * sibling ".tmp" file first and is then moved over the target. Reads and writes run on the thread
 * pool. A missing file or directory, empty content, and content that fails decryption all read as
 * null, and failed decryption also deletes the file. Outside Windows, the new file is created
 * readable and writable only by its owner.
 */
using System.Security.Cryptography;
using System.Text;
using AlteTor.Core.Logging;

namespace AlteTor.Session.Vaults;

/// Keeps the session in a file readable only by the user; where the platform also protects the
/// bytes is the protector's business. A stored session that cannot be decrypted is deleted.
public sealed class FileTokenVault : ITokenVault
{
   private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

   private readonly string _path;
   private readonly ITokenProtector? _protector;
   private readonly ClientLog _log;

   public FileTokenVault(string path, ITokenProtector? protector, ClientLog log)
   {
      ArgumentException.ThrowIfNullOrEmpty(path);
      ArgumentNullException.ThrowIfNull(log);
      // Resolved once, so a later change of working directory does not move the file, and
      // GetDirectoryName yields a real directory.
      _path = Path.GetFullPath(path);
      _protector = protector;
      _log = log;
   }

   /// <summary>
   /// Kept in the same directory, so the final move is a rename.
   /// </summary>
   private string TemporaryPath => _path + ".tmp";

   /// <summary>
   /// If the token is already cancelled, the task is cancelled without running.
   /// </summary>
   public Task<string?> ReadAsync(CancellationToken cancellationToken) =>
      Task.Run(() => ReadFileAsync(cancellationToken), cancellationToken);

   private async Task<string?> ReadFileAsync(CancellationToken cancellationToken)
   {
      byte[] stored;
      try
      {
         stored = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
      {
         return null;
      }

      try
      {
         // Without a protector, the file holds the raw UTF-8 bytes.
         byte[] plain = _protector?.Unprotect(stored) ?? stored;
         if (plain.Length == 0) return null;
         return Encoding.UTF8.GetString(plain);
      }
      catch (CryptographicException error)
      {
         // Only a CryptographicException deletes the file; other failures propagate to the caller.
         _log.Warning("session", $"The stored session cannot be decrypted ({error.GetType().Name}); deleting it.");
         File.Delete(_path);
         return null;
      }
   }

   public Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
   {
      ArgumentException.ThrowIfNullOrEmpty(refreshToken);
      return Task.Run(() => WriteFileAsync(refreshToken, cancellationToken), cancellationToken);
   }

   /// Off the calling thread; also removes a temporary file that a failed write left behind.
   public Task ClearAsync(CancellationToken cancellationToken) => Task.Run(() =>
   {
      // File.Delete throws when the directory is missing but does nothing for a missing file, so
      // only the directory needs checking.
      if (Directory.Exists(Path.GetDirectoryName(_path)))
      {
         File.Delete(_path);
         File.Delete(TemporaryPath);
      }
   }, cancellationToken);

   private async Task WriteFileAsync(string refreshToken, CancellationToken cancellationToken)
   {
      byte[] plain = Encoding.UTF8.GetBytes(refreshToken);
      byte[] stored = _protector?.Protect(plain) ?? plain;

      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      // Removes a leftover temporary file, which would otherwise make CreateNew fail.
      File.Delete(TemporaryPath);

      var options = new FileStreamOptions
      {
         Mode = FileMode.CreateNew,
         Access = FileAccess.Write,
         Share = FileShare.None,
         Options = FileOptions.Asynchronous,
      };

      if (!OperatingSystem.IsWindows())
      {
         // The mode is applied at creation, so the temporary file is never readable by other
         // users.
         options.UnixCreateMode = OwnerOnly;
      }

      await using (var stream = new FileStream(TemporaryPath, options))
      {
         await stream.WriteAsync(stored, cancellationToken).ConfigureAwait(false);
         // Flushes to disk before the rename, so the renamed file has its contents on disk.
         stream.Flush(flushToDisk: true);
      }

      // overwrite replaces any earlier session in one step.
      File.Move(TemporaryPath, _path, overwrite: true);
   }
}
