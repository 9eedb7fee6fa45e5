using AlteTor.Core;
using AlteTor.Core.Names;

namespace AlteTor.Api.Companies;

/// The founded company.
public sealed record Company(
    Guid Id, string Name, string Ticker, string CeoName, string Branch, DateTimeOffset CreatedAt);

/// What the operator writes on the founding form.
public sealed record CompanyRequest(string Name, string Ticker, string CeoName);

/// Live availability of one candidate field.
public sealed record FieldAvailability(
    Availability Status,
    IReadOnlyList<NameIssue> Issues,
    DateTimeOffset? FreeAt);

/// The candidate-side projection of one attempt; each field decides itself.
public sealed record NameAvailability(FieldAvailability Name, FieldAvailability Ticker);

/// A structured account of why the attempt was turned away.
public sealed record CompanyRefusal(
    AppError Error,
    IReadOnlyDictionary<CompanyField, IReadOnlyList<NameIssue>> Fields,
    DateTimeOffset? FreeAt)
{
    /// <summary>
    /// A field missing from Fields yields an empty list instead of a missing-key failure, so
    /// callers can query any CompanyField without checking first; a missing entry and an entry with
    /// no issues read the same.
    /// </summary>
    public IReadOnlyList<NameIssue> Issues(CompanyField field) =>
        Fields.TryGetValue(field, out var issues) ? issues : [];
}

/// The result of a founding attempt.
public sealed record CompanyFounding(Company? Company, CompanyRefusal? Refusal);
