/*
 * Shapes read by the audit calls: the chain's last check result, and pages of entries, each naming
 * its actor, action, target, reason and result along with its own hash.
 */
namespace AlteTor.Contracts.Admin;

public enum AuditActorDtoRole { Owner, Admin, Moderator, Support }

public enum AuditEntryDtoResult { Succeeded, Refused, Failed }

public sealed class AuditChainDto
{
    /// <summary>
    /// LastCheck may be null, so a caller tests it before reading Intact.
    /// </summary>
    public AuditChainCheckDto? LastCheck { get; set; }
}

public sealed class AuditChainCheckDto
{
    /// <summary>
    /// CheckedAt here and EntryAt below are plain strings, empty by default, not parsed timestamps.
    /// </summary>
    public string CheckedAt { get; set; } = "";
    public bool Intact { get; set; }
    public AuditAnchorDto? Anchor { get; set; }
    public long? BrokenEntryId { get; set; }
}

public sealed class AuditAnchorDto
{
    public string EntryAt { get; set; } = "";
}

public sealed class AuditPageDto
{
    public ICollection<AuditEntryDto> Entries { get; set; } = [];
    public long? NextBefore { get; set; }
}

public sealed class AuditEntryDto
{
    public long Id { get; set; }
    public DateTimeOffset At { get; set; }
    public long Ut { get; set; }
    /// <summary>
    /// Actor and Target may be null, while Action, Reason and Hash default to empty strings.
    /// </summary>
    public AuditActorDto? Actor { get; set; }
    public string Action { get; set; } = "";
    public AuditTargetDto? Target { get; set; }
    public string Reason { get; set; } = "";
    public string? CaseRef { get; set; }
    public string? Payload { get; set; }
    public string? SessionId { get; set; }
    public string? ClientVersion { get; set; }
    public AuditEntryDtoResult Result { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class AuditActorDto
{
    public string StaffAccountId { get; set; } = "";
    public AuditActorDtoRole Role { get; set; }
    public string? Email { get; set; }
}

public sealed class AuditTargetDto
{
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
}
