/*
 * Shapes of the staff admin views: a list of accounts, and a detail that adds the account's
 * sessions and script tokens. An invitation wraps the new account, and ending sessions reports how
 * many ended.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Admin;

public enum StaffAccountDtoRole { Owner, Admin, Moderator, Support }

public enum StaffAccountDtoStatus { Invited, Active, Deactivated }

public enum ScriptTokenDtoStatus { Valid, Expired, Revoked }

/// <summary>
/// Each member gets a colon-separated wire name through JsonStringEnumMemberName; the C# names
/// differ in form, Releases_write against GamedataUpload, but when written as strings the attribute
/// value is what is sent.
/// </summary>
public enum Scopes
{
    [JsonStringEnumMemberName("releases:write")] Releases_write,
    [JsonStringEnumMemberName("roadmap:write")] Roadmap_write,
    [JsonStringEnumMemberName("gamedata:upload")] GamedataUpload,
}

public sealed class StaffListDto
{
    public ICollection<StaffAccountDto> Accounts { get; set; } = [];
}

public sealed class StaffDetailDto
{
    public StaffAccountDto Account { get; set; } = new();
    public ICollection<StaffSessionDto> Sessions { get; set; } = [];
    public ICollection<ScriptTokenDto> Tokens { get; set; } = [];
}

public sealed class StaffSessionDto
{
    public Guid Id { get; set; }
    public string? UserAgent { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastActiveAt { get; set; }
    /// <summary>
    /// ExpiresAt is nullable on a session but required on a script token.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class StaffInvitationDto
{
    public StaffAccountDto Account { get; set; } = new();
}

public sealed class StaffSessionsEndedDto
{
    public int Ended { get; set; }
}

public sealed class StaffAccountDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public StaffAccountDtoRole Role { get; set; }
    public StaffAccountDtoStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DeactivatedAt { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public DateTimeOffset? LastSignInAt { get; set; }
}

public sealed class ScriptTokenDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A token holds a collection of Scopes, so one token can carry several.
    /// </summary>
    public ICollection<Scopes> Scopes { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public ScriptTokenDtoStatus Status { get; set; }
}
