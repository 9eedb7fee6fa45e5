namespace AlteTor.Api.Admin;

/// <summary>
/// The toolbar filter of the ledger query.
/// </summary>
public sealed record LedgerFilter(
    Guid? Company = null,
    string? World = null,
    string? Asset = null,
    Guid? Container = null,
    string? Kinds = null,
    long? FromUt = null,
    long? ToUt = null,
    string? Command = null,
    long? Parent = null)
{
    /// <summary>No filter at all; the unfiltered ledger.</summary>
    public static LedgerFilter None { get; } = new();
}
