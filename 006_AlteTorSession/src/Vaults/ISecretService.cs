namespace AlteTor.Session.Vaults;

/// <summary>
/// A store for a single secret, kept between runs.
/// </summary>
public interface ISecretService
{
    /// <summary>The stored secret, or <c>null</c> when there is none.</summary>
    public Task<string?> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Stores <paramref name="secret"/>, replacing anything already there.</summary>
    public Task WriteAsync(string secret, CancellationToken cancellationToken);

    /// <summary>Forgets the stored secret.</summary>
    public Task ClearAsync(CancellationToken cancellationToken);
}
