namespace AlteTor.Api.Admin;

/// <summary>
/// A check run, optionally scoped — one asset, one company, or a window of
/// write time.
/// </summary>
public sealed record LedgerCheckRequest(
    string? Asset = null,
    Guid? Company = null,
    long? FromUt = null,
    long? ToUt = null);
