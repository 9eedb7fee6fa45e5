/*
 * Request bodies for staff actions. Most derive from StaffActionRequestDto and add the fields
 * their action needs; the staff-account bodies at the end stand apart from that base and declare
 * their own fields.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Admin;

/// <summary>A text in both languages the game ships.</summary>
public sealed class LocalizedTextDto
{
    public string En { get; set; } = "";
    public string PtBR { get; set; } = "";
}

/// <summary>What every heavy staff action carries: why, under which case, and a fresh second-factor code.</summary>
public class StaffActionRequestDto
{
    /// <summary>
    /// Reason defaults to empty while CaseRef and TwoFactorCode are nullable, so a body built
    /// without them still holds a non-null reason.
    /// </summary>
    public string Reason { get; set; } = "";
    public string? CaseRef { get; set; }
    public string? TwoFactorCode { get; set; }
}

/// <summary>
/// These four derive from the base with no members of their own, so the base fields are all they
/// carry.
/// </summary>
public sealed class CancelGameDataActivationDto : StaffActionRequestDto;

public sealed class PublishSummaryRequestDto : StaffActionRequestDto;

public sealed class CancelClientReleaseRequestDto : StaffActionRequestDto;

public sealed class RefuseRefundRequestDto : StaffActionRequestDto;

public sealed class ScheduleGameDataActivationDto : StaffActionRequestDto
{
    /// <summary>
    /// AtUt is a long in the same Ut terms the ledger and bundle types use.
    /// </summary>
    public long AtUt { get; set; }
}

public sealed class RegisterClientReleaseRequestDto : StaffActionRequestDto
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// EnforceDelaySeconds is an int, so the type itself accepts zero and negatives.
    /// </summary>
    public int EnforceDelaySeconds { get; set; }
}

public sealed class ScheduleMaintenanceRequestDto : StaffActionRequestDto
{
    public LocalizedTextDto Message { get; set; } = new();
    public DateTimeOffset StartsAt { get; set; }
    public int ExpectedMinutes { get; set; }
}

public sealed class StaffRefundDto : StaffActionRequestDto
{
    public string ChargeId { get; set; } = "";
}

public enum GrantItemsDtoDirection { Take, Give }

public enum GrantItemsDtoReasonCategory { Compensation, Correction, Test, Other }

public sealed class GrantItemsDto : StaffActionRequestDto
{
    public GrantItemsDtoDirection Direction { get; set; }
    public Guid CompanyId { get; set; }
    public Guid Container { get; set; }
    public string Item { get; set; } = "";
    /// <summary>
    /// Direction carries Take or Give apart from Quanta.
    /// </summary>
    public long Quanta { get; set; }
    public GrantItemsDtoReasonCategory ReasonCategory { get; set; }
}

public enum InviteStaffDtoRole { Owner, Admin, Moderator, Support }

/// <summary>
/// JsonStringEnumMemberName gives Pt_BR the wire name pt-BR when the enum is written as a string;
/// En has no such attribute.
/// </summary>
public enum InviteStaffDtoLocale { [JsonStringEnumMemberName("pt-BR")] Pt_BR, En }

/// <summary>
/// This enum repeats InviteStaffDtoRole's four members as a separate type.
/// </summary>
public enum ChangeStaffRoleDtoRole { Owner, Admin, Moderator, Support }

/// <summary>The staff bodies carry a reason and a code, and no case.</summary>
public sealed class InviteStaffDto
{
    public string Email { get; set; } = "";
    public InviteStaffDtoRole Role { get; set; }
    public InviteStaffDtoLocale Locale { get; set; }
    public string Reason { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}

public sealed class ChangeStaffRoleDto
{
    public ChangeStaffRoleDtoRole Role { get; set; }
    public string Reason { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}

public sealed class DeactivateStaffDto
{
    public string Reason { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}
