/*
 * Maps the company endpoints onto the core's types: reading the caller's own company, checking
 * whether a name and ticker are available, and founding a company under an idempotency key. Every
 * call goes through the shared caller over the authenticated pipeline. Only founding turns
 * refusals into a value: it parses the raw error body into per-field name issues and an optional
 * free-at time.
 */
using System.Text.Json;
using AlteTor.Contracts.Api;
using AlteTor.Core;
using AlteTor.Core.Names;

namespace AlteTor.Api.Companies;

/// <summary>
/// The company surface in production: the bearer pipeline and the retry live
/// inside the generated client and the shared caller, so this only maps their
/// vocabulary onto the core's.
/// </summary>
public sealed class HttpCompanyGateway : ICompanyGateway
{
    /// <summary>
    /// Lookup is ordinal and so case-sensitive: "Name" or "ceo_name" would not match. ToRefusal
    /// skips any field key that is missing from this table.
    /// </summary>
    private static readonly Dictionary<string, CompanyField> FieldNames = new(StringComparer.Ordinal)
    {
        ["name"] = CompanyField.Name,
        ["ticker"] = CompanyField.Ticker,
        ["ceoName"] = CompanyField.CeoName,
    };

    private readonly CompaniesClient _client;
    private readonly ApiCaller _caller;

    public HttpCompanyGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        // The string responses keep the error body in ApiException.Response, which ToRefusal
        // parses.
        _client = new CompaniesClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <summary>
    /// Only COMPANY_NOT_FOUND becomes null, and every other refusal is thrown on to the caller.
    /// </summary>
    public async Task<Company?> MineAsync(CancellationToken cancel)
    {
        try
        {
            var company = await _caller.CallAsync(token => _client.GetMyCompanyAsync(token), cancel)
                .ConfigureAwait(false);
            return ToCompany(company);
        }
        catch (ApiRequestException failure) when (failure.Error.Code == "COMPANY_NOT_FOUND")
        {
            return null; // founded nothing: the refusal is the expected answer of the gate
        }
    }

    /// <summary>
    /// A side the server leaves out of the answer maps to a null FieldAvailability.
    /// </summary>
    public async Task<NameAvailability> CheckAsync(string? name, string? ticker, CancellationToken cancel)
    {
        var answer = await _caller.CallAsync(
                token => _client.CheckCompanyNameAvailabilityAsync(name, ticker, token), cancel)
            .ConfigureAwait(false);
        return new NameAvailability(ToAvailability(answer.Name), ToAvailability(answer.Ticker));
    }

    public async Task<CompanyFounding> FoundAsync(CompanyRequest request, Guid idempotencyKey, CancellationToken cancel)
    {
        // The same key goes with every replay of the retry, so the company is founded once
        var body = new CreateCompanyRequestDto
        {
            Name = request.Name,
            Ticker = request.Ticker,
            CeoName = request.CeoName,
        };
        // The "D" format is 32 hex digits split by hyphens into groups of 8-4-4-4-12.
        var key = idempotencyKey.ToString("D");
        try
        {
            // Any ApiRequestException becomes a refusal value instead of a throw, while other
            // exception types still propagate.
            var company = await _caller.CallAsync(token => _client.CreateCompanyAsync(key, body, token), cancel)
                .ConfigureAwait(false);
            return new CompanyFounding(ToCompany(company), null);
        }
        catch (ApiRequestException refusal)
        {
            return new CompanyFounding(null, ToRefusal(refusal));
        }
    }

    private static Company ToCompany(CompanyDto company) =>
        new(company.Id, company.Name, company.Ticker, company.CeoName, company.Branch, company.CreatedAt);

    /// <summary>
    /// A status outside Invalid, Taken and Reserved reads as Available, and a null issue list
    /// becomes an empty one.
    /// </summary>
    private static FieldAvailability? ToAvailability(FieldAvailabilityDto? field) =>
        field is null
            ? null
            : new FieldAvailability(
                field.Status switch
                {
                    FieldAvailabilityDtoStatus.Invalid => Availability.Invalid,
                    FieldAvailabilityDtoStatus.Taken => Availability.Taken,
                    FieldAvailabilityDtoStatus.Reserved => Availability.Reserved,
                    _ => Availability.Available,
                },
                Known(field.Issues ?? []),
                field.FreeAt);

    // A code from a newer server is skipped rather than raw-echoed (invariant 75)
    private static List<NameIssue> Known(IEnumerable<string> issues) =>
        issues.Select(CompanyNames.ParseIssue).OfType<NameIssue>().ToList();

    /// <summary>
    /// The AppError is always kept, and fields and freeAt are extras that stay empty or null when
    /// the body lacks them.
    /// </summary>
    private static CompanyRefusal ToRefusal(ApiRequestException failure)
    {
        var fields = new Dictionary<CompanyField, IReadOnlyList<NameIssue>>();
        DateTimeOffset? freeAt = null;
        // The body is read only when the inner exception is an ApiException with a non-empty
        // response.
        if (failure.InnerException is ApiException answer && answer.Response is { Length: > 0 } body)
        {
            // JsonDocument.Parse fails on malformed JSON before any field is read, so such a body
            // gives no fields and no free-at time.
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("fields", out var fs) && fs.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var property in fs.EnumerateObject())
                        {
                            // A key must be known and its value must be an array. Non-string
                            // entries are dropped, and if the same key appears twice the later one
                            // overwrites the earlier.
                            if (FieldNames.TryGetValue(property.Name, out var field)
                                && property.Value.ValueKind == JsonValueKind.Array)
                            {
                                fields[field] = Known(property.Value.EnumerateArray()
                                    .Where(issue => issue.ValueKind == JsonValueKind.String)
                                    .Select(issue => issue.GetString()!));
                            }
                        }
                    }

                    // Invariant culture with RoundtripKind keeps an ISO-8601 offset as written,
                    // and text that does not parse leaves freeAt null.
                    if (root.TryGetProperty("freeAt", out var at) && at.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(at.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    {
                        freeAt = parsed;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        return new CompanyRefusal(failure.Error, fields, freeAt);
    }
}
