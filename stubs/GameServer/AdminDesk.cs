// A stand-in for the game's backend: the staff console's common ground — who may reach /v1/admin (a staff
// account with two-factor on, not deactivated), the heavy-action rule every write follows (a reason, a case
// link where asked, a second factor: the code sent with it, or a step-up still open), the tamper-evident
// audit log each write lands in, and the routes of every desk (the other Admin*.cs files).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

/// <summary>One audit row: who did what to which target, why, and its link in the hash chain.</summary>
public sealed record AuditRecord(
    long Id, DateTimeOffset At, long Ut, Guid Actor, StaffRole Role, string Email, string Action,
    string TargetType, string TargetId, string Reason, string? CaseRef, Guid? SessionId, string? ClientVersion, string Hash);

/// <summary>The staff console's own part of the world, beside the rest of <see cref="GameState"/>.</summary>
public sealed partial class AdminDesk
{
    /// <summary>The audit log, oldest first; each row's hash covers the one before it.</summary>
    public List<AuditRecord> Audit { get; } = [];

    /// <summary>The client version each session last reported, for the online count.</summary>
    internal Dictionary<Guid, string> SessionVersions { get; } = [];

    /// <summary>What falls due by the clock: scheduled game data goes live, a release past its time is enforced.</summary>
    internal void Due(GameState state)
    {
        ActivateDue(state);
        EnforceDue(state);
        CheckDue(state);
    }

    /// <summary>The first row whose hash does not follow from the one before it; null while the chain holds.</summary>
    internal AuditRecord? FirstBroken() =>
        Audit.Where((row, index) => row.Hash != Hash(index == 0 ? "" : Audit[index - 1].Hash, row)).FirstOrDefault();

    /// <summary>The SHA-256 of a row's fields and the hash before it, in lower-case hex.</summary>
    internal static string Hash(string before, AuditRecord row) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|',
        before, row.Id.ToString(CultureInfo.InvariantCulture), row.At.ToString("O", CultureInfo.InvariantCulture), row.Actor,
        row.Action, row.TargetType, row.TargetId, row.Reason, row.CaseRef))));
}

public sealed partial class GameState
{
    /// <summary>The staff console's state.</summary>
    public AdminDesk Admin { get; } = new();

    /// <summary>The staff account a request's bearer names, or the refusal a player or a deactivated member gets.</summary>
    internal (Account? Staff, Session? Session, IResult? Refusal) StaffCaller(HttpContext http, bool ownerOnly = false)
    {
        var (account, session, refusal) = Caller(http);
        if (refusal is not null) return (null, null, refusal);
        if (account!.Kind != AccountKind.Admin || account.StaffRole is not { } role || account.TotpSecret is null
            || Admin.Deactivated.ContainsKey(account.Id))
            return (null, null, GameServerApp.Refuse(403, "STAFF_PERMISSION_REQUIRED", "Only staff with two-factor on reach the console."));
        if (ownerOnly && role != StaffRole.Owner)
            return (null, null, GameServerApp.Refuse(403, "STAFF_PERMISSION_REQUIRED", "Only an owner may do this."));
        return (account, session, null);
    }

    /// <summary>
    /// The refusal a heavy action gets, or null when it may go ahead: a reason of 10 to 2000 characters, a
    /// case link where one is required, and a second factor. Without a code a step-up still open passes; a
    /// code that is right opens the step-up for ten minutes. An irreversible action takes a code every time,
    /// and its code opens no step-up. An action that asks no second factor takes the reason alone.
    /// </summary>
    internal IResult? HeavyRefusal(Account staff, Session session, string? reason, string? caseRef, string? code,
        bool irreversible = false, bool linkRequired = false, bool stepUp = true)
    {
        if ((reason?.Trim().Length ?? 0) is < 10 or > 2000)
            return GameServerApp.Refuse(400, "VALIDATION_FAILED", "A reason of 10 to 2000 characters.");
        if (linkRequired && string.IsNullOrWhiteSpace(caseRef))
            return GameServerApp.Refuse(400, "VALIDATION_FAILED", "This action names the case it belongs to.");
        if (!stepUp) return null;
        if (string.IsNullOrWhiteSpace(code))
            return !irreversible && session.StepUpUntil > Now
                ? null
                : GameServerApp.Refuse(403, "STEP_UP_REQUIRED", "Confirm this with a two-factor code.");
        if (!SecondFactor(staff, code.Trim()))
            return GameServerApp.Refuse(400, "TOTP_CODE_INVALID", "The two-factor code is not right.");
        if (!irreversible) session.StepUpUntil = Now + StepUpLifetime;
        return null;
    }

    /// <summary>Appends a row to the audit log, chained to the one before it.</summary>
    internal void Record(Account staff, Session? session, string action, string targetType, object targetId,
        string? reason = null, string? caseRef = null)
    {
        var row = new AuditRecord(Admin.Audit.Count + 1, Now, UniverseTime, staff.Id, staff.StaffRole ?? StaffRole.Support, staff.Email,
            action, targetType, Convert.ToString(targetId, CultureInfo.InvariantCulture) ?? "", reason?.Trim() ?? "", caseRef, session?.Id,
            session is not null ? Admin.SessionVersions.GetValueOrDefault(session.Id) : null, "");
        Admin.Audit.Add(row with { Hash = AdminDesk.Hash(Admin.Audit.Count > 0 ? Admin.Audit[^1].Hash : "", row) });
    }
}

public sealed partial class GameServerApp
{
    private static readonly TimeSpan DueLookInterval = TimeSpan.FromMilliseconds(250);

    private static void MapAdmin(WebApplication app, GameState state)
    {
        // Every signed-in request says which client version sent it, for the online count.
        app.Use(async (http, next) =>
        {
            if (http.Request.Headers["X-Client-Version"].ToString() is { Length: > 0 } version && http.Request.Headers.Authorization.Count > 0)
                lock (state.Gate)
                    if (state.Caller(http).Session is { } session) state.Admin.SessionVersions[session.Id] = version;
            await next(http);
        });
        var admin = app.MapGroup("/v1/admin");
        MapAdminAudit(admin, state);
        MapAdminStaff(admin, state);
        MapAdminFeedback(admin, state);
        MapAdminGameData(admin, state);
        MapAdminReleases(admin, state);
        MapAdminMaintenance(admin, state);
        MapAdminAnnouncements(admin, state);
        MapAdminRoadmap(admin, state);
        MapAdminStatus(admin, state);
        MapAdminLedger(admin, state);
        MapAdminTransparency(admin, state);
        MapAdminPayments(admin, state);
        _ = RunDueAsync(state, app.Lifetime.ApplicationStopping);
    }

    /// <summary>What falls due by the clock without a request: scheduled game data goes live, enforced releases hold.</summary>
    private static async Task RunDueAsync(GameState state, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try { await Task.Delay(DueLookInterval, stopping); }
            catch (OperationCanceledException) { return; }
            lock (state.Gate) state.Admin.Due(state);
        }
    }
}
