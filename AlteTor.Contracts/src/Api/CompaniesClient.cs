/*
 * Reads the player's company, checks a proposed name and ticker, and founds a company, each call
 * going through one Wire over the given HttpClient. The availability check passes name and ticker
 * as query values, either of which may be null, and answers a verdict per field.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The player's company and the founding of one, under <c>/v1/companies</c>.</summary>
public sealed class CompaniesClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<CompanyDto> GetMyCompanyAsync(CancellationToken cancel) =>
        _wire.SendAsync<CompanyDto>(HttpMethod.Get, "/v1/companies/mine", null, cancel);

    public Task<CompanyAvailabilityDto> CheckCompanyNameAvailabilityAsync(string? name, string? ticker, CancellationToken cancel) =>
        _wire.SendAsync<CompanyAvailabilityDto>(
            HttpMethod.Get, Wire.Path("/v1/companies/availability", ("name", name), ("ticker", ticker)), null, cancel);

    /// <summary>The same key sent again answers the company it founded the first time.</summary>
    public Task<CompanyDto> CreateCompanyAsync(string idempotencyKey, CreateCompanyRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<CompanyDto>(HttpMethod.Post, "/v1/companies", body, cancel, ("Idempotency-Key", idempotencyKey));
}

public enum FieldAvailabilityDtoStatus { Available, Invalid, Taken, Reserved }

public sealed class CompanyDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string CeoName { get; set; } = "";
    public string Branch { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class CreateCompanyRequestDto
{
    public string Name { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string CeoName { get; set; } = "";
}

/// <summary>
/// Either field may come back null; check each before reading its Status.
/// </summary>
public sealed class CompanyAvailabilityDto
{
    public FieldAvailabilityDto? Name { get; set; }
    public FieldAvailabilityDto? Ticker { get; set; }
}

/// <summary>
/// Issues and FreeAt are nullable and stay null when the answer omits them; Status falls to
/// Available, the first member, when omitted.
/// </summary>
public sealed class FieldAvailabilityDto
{
    public FieldAvailabilityDtoStatus Status { get; set; }
    public ICollection<string>? Issues { get; set; }
    public DateTimeOffset? FreeAt { get; set; }
}
