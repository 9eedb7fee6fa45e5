// A stand-in for the game's backend: the owner's staff page — the roster, one member's sessions, and the
// heavy actions on it: invite, change a role, deactivate; ending a member's sessions. The first owner is
// made by the one who runs the server (AddStaff), as a test does.
using AlteTor.Contracts.Admin;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class AdminDesk
{
    /// <summary>When each staff member joined the staff.</summary>
    internal Dictionary<Guid, DateTimeOffset> StaffSince { get; } = [];

    /// <summary>The deactivated members and when.</summary>
    internal Dictionary<Guid, DateTimeOffset> Deactivated { get; } = [];
}

public sealed partial class GameState
{
    /// <summary>A verified staff account with two-factor on; its codes come from <see cref="TotpCode"/>.</summary>
    public Account AddStaff(string email, string password, StaffRole role)
    {
        lock (Gate)
        {
            var (salt, hash) = HashPassword(password);
            var account = new Account
            {
                Email = email, Salt = salt, PasswordHash = hash, EmailVerified = true, Kind = AccountKind.Admin, StaffRole = role,
                TotpSecret = NewTotpSecret(),
            };
            Accounts.Add(account);
            Admin.StaffSince[account.Id] = Now;
            return account;
        }
    }

    internal StaffAccountDto StaffDto(Account account) => new()
    {
        Id = account.Id, Email = account.Email, Role = Enum.Parse<StaffAccountDtoRole>((account.StaffRole ?? StaffRole.Support).ToString()),
        Status = Admin.Deactivated.ContainsKey(account.Id) ? StaffAccountDtoStatus.Deactivated
            : account.EmailVerified ? StaffAccountDtoStatus.Active : StaffAccountDtoStatus.Invited,
        CreatedAt = Admin.StaffSince.GetValueOrDefault(account.Id, Now), DeactivatedAt = Admin.Deactivated.TryGetValue(account.Id, out var at) ? at : null,
        TwoFactorEnabled = account.TotpSecret is not null,
        LastSignInAt = Sessions.Where(one => one.AccountId == account.Id).Select(one => (DateTimeOffset?)one.CreatedAt).Max(),
    };

    /// <summary>Whether taking this member's owner role away leaves no active owner.</summary>
    internal bool LastOwner(Account account) => account.StaffRole == StaffRole.Owner
        && !Accounts.Any(other => other != account && other.Kind == AccountKind.Admin && other.StaffRole == StaffRole.Owner && !Admin.Deactivated.ContainsKey(other.Id));
}

public sealed partial class GameServerApp
{
    private static void MapAdminStaff(RouteGroupBuilder admin, GameState state)
    {
        Account? Member(Guid id) => state.Accounts.FirstOrDefault(one => one.Id == id && one.Kind == AccountKind.Admin);
        IResult NoMember() => Refuse(404, "NOT_FOUND", "No such staff member.");

        admin.MapGet("/staff", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http, ownerOnly: true);
                return refusal ?? Json(new StaffListDto { Accounts = [.. state.Accounts.Where(one => one.Kind == AccountKind.Admin).Select(state.StaffDto)] });
            }
        });

        admin.MapGet("/staff/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http, ownerOnly: true);
                var member = Member(id);
                if ((refusal ?? (member is null ? NoMember() : null)) is { } refused) return refused;
                return Json(new StaffDetailDto
                {
                    Account = state.StaffDto(member!),
                    Sessions = [.. state.Sessions.Where(one => one.AccountId == id && !one.Ended && one.ExpiresAt > state.Now).Select(one => new StaffSessionDto
                    {
                        Id = one.Id, UserAgent = one.UserAgent, CreatedAt = one.CreatedAt, LastActiveAt = one.LastActiveAt, ExpiresAt = one.ExpiresAt,
                    })],
                });
            }
        });

        admin.MapPost("/staff", (InviteStaffDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, null, body.TwoFactorCode)) is { } refused) return refused;
                if (!body.Email.Contains('@')) return Refuse(400, "VALIDATION_FAILED", "An email address.");
                var account = state.AccountOf(body.Email);
                if (account is { Kind: AccountKind.Admin }) return Refuse(409, "CONFLICT", "This address is staff already.");
                if (account is null)
                {
                    // Invited: the address proves itself with the mailed code before the member signs in.
                    var (salt, hash) = GameState.HashPassword(GameState.Token());
                    account = new Account { Email = body.Email.Trim(), Salt = salt, PasswordHash = hash };
                    state.Accounts.Add(account);
                    state.SendCode(account.Email, "staff-invitation");
                }
                account.Kind = AccountKind.Admin;
                account.StaffRole = By<StaffRole>(body.Role);
                account.Locale = body.Locale == InviteStaffDtoLocale.Pt_BR ? AccountDtoLocale.PtBR : AccountDtoLocale.En;
                state.Admin.StaffSince[account.Id] = state.Now;
                state.Record(staff!, session, "staff.invite", "staff", account.Id, body.Reason);
                return Json(new StaffInvitationDto { Account = state.StaffDto(account) }, 201);
            }
        });

        admin.MapPost("/staff/{id:guid}/role", (Guid id, ChangeStaffRoleDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
                var member = Member(id);
                if ((refusal ?? (member is null ? NoMember() : null) ?? state.HeavyRefusal(staff!, session!, body.Reason, null, body.TwoFactorCode)) is { } refused)
                    return refused;
                var role = By<StaffRole>(body.Role);
                if (member == staff || (role != StaffRole.Owner && state.LastOwner(member!)))
                    return Refuse(409, "STAFF_ROLE_CHANGE_REFUSED", "An owner's own role, or the last owner's, stays.");
                member!.StaffRole = role;
                state.Record(staff!, session, "staff.role", "staff", id, body.Reason);
                return Json(state.StaffDto(member));
            }
        });

        admin.MapPost("/staff/{id:guid}/deactivate", (Guid id, DeactivateStaffDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
                var member = Member(id);
                if ((refusal ?? (member is null ? NoMember() : null) ?? state.HeavyRefusal(staff!, session!, body.Reason, null, body.TwoFactorCode)) is { } refused)
                    return refused;
                if (member == staff || state.LastOwner(member!))
                    return Refuse(409, "STAFF_DEACTIVATION_REFUSED", "An owner does not deactivate themselves or the last owner.");
                state.Admin.Deactivated.TryAdd(id, state.Now);
                state.EndSessions(id);
                state.Record(staff!, session, "staff.deactivate", "staff", id, body.Reason);
                return Json(state.StaffDto(member!));
            }
        });

        admin.MapDelete("/staff/{id:guid}/sessions/{sessionId:guid}", (Guid id, Guid sessionId, HttpContext http) =>
            EndStaffSessions(state, http, id, sessionId));

        admin.MapDelete("/staff/{id:guid}/sessions", (Guid id, HttpContext http) => EndStaffSessions(state, http, id, null));

        // Script tokens are made by the release and data scripts' own setup, which this stand-in has none of.
        admin.MapPost("/staff/{id:guid}/tokens/{tokenId:guid}/revoke", (Guid id, Guid tokenId, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http, ownerOnly: true);
                return refusal ?? Refuse(404, "NOT_FOUND", "No such script token.");
            }
        });
    }

    private static IResult EndStaffSessions(GameState state, HttpContext http, Guid id, Guid? sessionId)
    {
        lock (state.Gate)
        {
            var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
            if (refusal is not null) return refusal;
            var ended = state.Sessions.Where(one => one.AccountId == id && !one.Ended && (sessionId is null || one.Id == sessionId)).ToList();
            ended.ForEach(one => one.Ended = true);
            state.Record(staff!, session, "staff.sessions.end", "staff", id);
            return Json(new StaffSessionsEndedDto { Ended = ended.Count });
        }
    }
}
