namespace AlteTor.Api.Companies;

/// <summary>
/// The client's half of the company wire: the player's own company and its two name calls.
/// </summary>
public interface ICompanyGateway
{
    Task<Company?> MineAsync(CancellationToken cancel);

    /// <summary>
    /// Name and ticker are checked together in one request, not in one call each.
    /// </summary>
    Task<NameAvailability> CheckAsync(string? name, string? ticker, CancellationToken cancel);

    /// <summary>
    /// The one request that starts a company. The same <paramref name="idempotencyKey"/>
    /// retried must not found a second company.
    /// </summary>
    Task<CompanyFounding> FoundAsync(CompanyRequest request, Guid idempotencyKey, CancellationToken cancel);
}
