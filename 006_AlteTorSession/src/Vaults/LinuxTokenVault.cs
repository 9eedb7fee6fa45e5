using System.Threading.Tasks;
using AlteTor.Core.Logging;

namespace AlteTor.Session.Vaults;

/// Keeps the session in the keyring, with the file as fallback where no keyring answers.
public sealed class LinuxTokenVault(ISecretService keyring, ITokenVault file, ClientLog log) : ITokenVault
{
   private readonly ISecretService _keyring = keyring ?? throw new ArgumentNullException(nameof(keyring));
   private readonly ITokenVault _file = file ?? throw new ArgumentNullException(nameof(file));
   private readonly ClientLog _log = log ?? throw new ArgumentNullException(nameof(log));

   /// <summary>
   /// 0 until the first fallback, then 1. The exchange makes the warning appear once per run.
   /// </summary>
   private int _loggedFallback;

   /// False once a keyring prompt was dismissed; nothing is stored for the rest of this run.
   public bool RemembersSession => !_declined;

   /// A session kept in the file while the keyring holds none is still found. A dismissed prompt
   /// ends remembering for this run rather than asking again on every operation.
   public async Task<string?> ReadAsync(CancellationToken cancellationToken)
   {
      if (_declined)
      {
         return null;
      }

      try
      {
         string? stored = await _keyring.ReadAsync(cancellationToken).ConfigureAwait(false);
         // A null from the keyring still finds a session that was written to the file while no
         // keyring answered.
         return stored ?? await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (SecretServiceUnavailableException error)
      {
         LogFallback(error);
         return await _file.ReadAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (SecretPromptDismissedException)
      {
         // A dismissed prompt does not fall back to the file.
         Decline();
         return null;
      }
   }

   public async Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
   {
      if (_declined)
      {
         return;
      }

      try
      {
         await _keyring.WriteAsync(refreshToken, cancellationToken).ConfigureAwait(false);
      }
      catch (SecretServiceUnavailableException error)
      {
         LogFallback(error);
         // With no keyring, the file takes the session.
         await _file.WriteAsync(refreshToken, cancellationToken).ConfigureAwait(false);
         return;
      }
      catch (SecretPromptDismissedException)
      {
         Decline();
         return;
      }

      // The keyring now holds the session, so an older file copy is removed and cannot be read
      // later.
      await _file.ClearAsync(cancellationToken).ConfigureAwait(false);
   }

   public async Task ClearAsync(CancellationToken cancellationToken)
   {
      try
      {
         // Once the prompt was dismissed, the keyring is left alone so that it does not prompt
         // again. The file is still cleared.
         if (!_declined)
         {
            await _keyring.ClearAsync(cancellationToken).ConfigureAwait(false);
         }
      }
      catch (SecretServiceUnavailableException error)
      {
         LogFallback(error);
      }
      catch (SecretPromptDismissedException)
      {
         Decline();
      }
      finally
      {
         // A copy elsewhere must not outlive a session the user ended.
         await _file.ClearAsync(cancellationToken).ConfigureAwait(false);
      }
   }

   private void Decline()
   {
      // Logged once per run.
      if (_declined) return;
      _declined = true;
      _log.Info("session", "The keyring stayed locked: no stored session, and the session is not remembered until the next launch.");
   }

   private void LogFallback(SecretServiceUnavailableException error)
   {
      if (Interlocked.Exchange(ref _loggedFallback, 1) == 0)
      {
         _log.Warning("session", $"No keyring answers ({error.Message}); the session is kept in a file only this user can read.");
      }
   }

   /// <summary>
   /// Volatile because RemembersSession may be read on another thread than the operations that set
   /// it.
   /// </summary>
   private volatile bool _declined;
}
