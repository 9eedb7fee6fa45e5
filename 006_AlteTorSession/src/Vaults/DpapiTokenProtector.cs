/*
 * Encrypts and decrypts the session bytes with Windows DPAPI for the current user, passing the
 * same fixed entropy in both directions, so Unprotect succeeds only on data protected with that
 * entropy.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace AlteTor.Session.Vaults;

/// Windows session protection: DPAPI, scoped to the current user.
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenProtector : ITokenProtector
{
   private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlteTor.RefreshToken");

   public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

   public byte[] Unprotect(byte[] stored) => ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);
}
