// A stand-in for the game's backend: what a signed-in account does to itself — its password, its
// address, its sessions and its deletion.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static readonly TimeSpan DeletionGrace = TimeSpan.FromDays(30);

    private static void MapAccount(WebApplication app, GameState state)
    {
        var account = app.MapGroup("/v1/account");

        account.MapPost("/password", (ChangePasswordRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, session, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (!GameState.PasswordMatches(owner!, body.CurrentPassword))
                    return Refuse(401, "AUTH_INVALID_CREDENTIALS", "The current password is not right.");
                if (state.SecondFactorRefusal(owner!, body.TwoFactorCode) is { } second) return second;
                if (body.NewPassword.Length < 8)
                    return Refuse(400, "VALIDATION_FAILED", "A password of eight characters or more.");
                (owner!.Salt, owner.PasswordHash) = GameState.HashPassword(body.NewPassword);
                state.EndSessions(owner.Id, except: session!.Id);
                return Results.NoContent();
            }
        });

        account.MapPost("/email", (ChangeEmailRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (state.SecondFactorRefusal(owner!, body.TwoFactorCode) is { } second) return second;
                if (state.AccountOf(body.NewEmail) is not null)
                    return Refuse(409, "AUTH_EMAIL_ALREADY_REGISTERED", "This address already has an account.");
                owner!.PendingEmail = body.NewEmail;
                state.SendCode(body.NewEmail, "email-change");
                return Results.NoContent();
            }
        });

        account.MapPost("/email/confirmation", (ConfirmEmailChangeRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, session, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (owner!.PendingEmail is not { } pending || !state.TakeCode(pending, "email-change", body.Code))
                    return Refuse(400, "AUTH_INVALID_CODE", "That code is not the one sent.");
                (owner.Email, owner.PendingEmail) = (pending, null);
                state.EndSessions(owner.Id, except: session!.Id);
                return Results.NoContent();
            }
        });

        account.MapGet("/sessions", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, current, refusal) = state.Caller(http);
                return refusal ?? Json(new SessionListResponseDto
                {
                    Sessions =
                    [
                        .. state.Sessions
                            .Where(one => one.AccountId == owner!.Id && !one.Ended && one.ExpiresAt > state.Now)
                            .Select(one => new SessionDto
                            {
                                Id = one.Id, Current = one.Id == current!.Id, UserAgent = one.UserAgent,
                                CreatedAt = one.CreatedAt, LastActiveAt = one.LastActiveAt, ExpiresAt = one.ExpiresAt,
                            }),
                    ],
                });
            }
        });

        account.MapDelete("/sessions/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (state.Sessions.FirstOrDefault(one => one.Id == id && one.AccountId == owner!.Id && !one.Ended) is not { } ended)
                    return Refuse(404, "NOT_FOUND", "No such session.");
                ended.Ended = true;
                return Results.NoContent();
            }
        });

        account.MapDelete("/sessions", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                state.EndSessions(owner!.Id);
                return Results.NoContent();
            }
        });

        account.MapPost("/deletion", (RequestAccountDeletionDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (!GameState.PasswordMatches(owner!, body.Password))
                    return Refuse(401, "AUTH_INVALID_CREDENTIALS", "The password is not right.");
                if (state.SecondFactorRefusal(owner!, body.TwoFactorCode) is { } second) return second;
                if (owner!.DeletionEffectiveAt is not null)
                    return Refuse(409, "ACCOUNT_DELETION_PENDING", "The account is already set to be deleted.");
                owner.DeletionEffectiveAt = state.Now + DeletionGrace;
                return Json(new AccountDeletionDto { EffectiveAt = owner.DeletionEffectiveAt.Value });
            }
        });

        account.MapDelete("/deletion", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (owner!.DeletionEffectiveAt is null)
                    return Refuse(409, "ACCOUNT_DELETION_NOT_PENDING", "No deletion is pending.");
                owner.DeletionEffectiveAt = null;
                return Results.NoContent();
            }
        });
    }
}
