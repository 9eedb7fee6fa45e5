namespace AlteTor.Api.Admin;

using System.Text.Json;

/// <summary>
/// One audit log entry: the hashed body plus its <see cref="Hash"/>.
/// </summary>
public sealed record AuditEntry(
    long Id,
    DateTimeOffset At,
    long Ut,
    AuditActor Actor,
    string Action,
    AuditTarget Target,
    string Reason,
    string? CaseRef,
    string? Payload,
    string? SessionId,
    string? ClientVersion,
    AuditResult Result,
    string Hash);

/// <summary>
/// A page of the ledger. <see cref="NextBefore"/> is the cursor for the
/// following page, <c>null</c> when this is the last.
/// </summary>
public sealed record AuditPage(
    IReadOnlyList<AuditEntry> Entries,
    long? NextBefore);

/// <summary>
/// A verdict on the ledger chain.
/// <see cref="IntactUntil"/> is the time of the newest entry that verified;
/// <see cref="BrokenEntryId"/> names the first entry that failed and is
/// <c>null</c> when the chain is intact.
/// </summary>
public sealed record AuditChainState(
    DateTimeOffset CheckedAt,
    bool Intact,
    DateTimeOffset? IntactUntil,
    long? BrokenEntryId);

/// <summary>
/// A download-ready ledger file.
/// <see cref="FileName"/> is the suggested name; <see cref="Content"/> is the
/// exact bytes of the file.
/// </summary>
public sealed record AuditExportFile(
    string FileName,
    byte[] Content);
