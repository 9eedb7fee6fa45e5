namespace AlteTor.Session;

/// <summary>
/// Where the remembered session's refresh token lives between runs.
/// </summary>
public interface ITokenVault
{
    /// <summary>The remembered refresh token, or <c>null</c> when nothing is remembered.</summary>
    public Task<string?> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Remembers <paramref name="refreshToken"/> in place of anything already there.</summary>
    public Task WriteAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>Forgets the remembered refresh token.</summary>
    public Task ClearAsync(CancellationToken cancellationToken);
}
