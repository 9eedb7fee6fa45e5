namespace AlteTor.Session.Vaults;

/// <summary>
/// Seals a token for at-rest storage and opens it again.
/// </summary>
public interface ITokenProtector
{
    /// <summary>Seals <paramref name="plain"/>; the result is what gets stored.</summary>
    public byte[] Protect(byte[] plain);

    /// <summary>Opens a value that <see cref="Protect"/> sealed.</summary>
    public byte[] Unprotect(byte[] stored);
}
