using AlteTor.Core;

namespace AlteTor.Api.Auth;

/// <summary>
/// What a refusal MEANS to the client — pure functions over the closed
/// <see cref="AppError"/> vocabulary, beside the surface instead of inside the
/// page cycle, so the distinction is testable without one and every future
/// caller asks the question the same way.
/// </summary>
public static class AuthErrors
{
    /// <summary>Does this refusal mean the session really is over?</summary>
    public static bool EndsSession(AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Only these four codes end the session; every other refusal leaves it standing. Reuse
        // also appears in EndedForSecurity, so that answer is always a subset of this one.
        return error.Code is "AUTH_INVALID_REFRESH_TOKEN" or "AUTH_REFRESH_TOKEN_REUSED"
            or "AUTH_INVALID_ACCESS_TOKEN" or "UNAUTHORIZED";
    }

    // Reuse gets its own answer because the cause is different and worse: SOMEONE
    // ELSE ended this session — "sign in" is the honest answer, not a retry.
    public static bool EndedForSecurity(AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return error.Code == "AUTH_REFRESH_TOKEN_REUSED";
    }

    /// <summary>Sign-in refused because the address is unproven — send the code down.</summary>
    public static bool IsEmailNotVerified(AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Codes are matched exactly and case-sensitively, as in every test in this class.
        return error.Code == "AUTH_EMAIL_NOT_VERIFIED";
    }

    /// <summary>Sign-in paused: the account has two-factor on and sent no code yet.</summary>
    public static bool IsTwoFactorCodeRequired(AppError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return error.Code == "TOTP_CODE_REQUIRED";
    }

    // The server's own answer when nothing is waiting for a code — no server
    // contact at all.
    public static ApiRequestException InvalidVerificationCode() =>
        new(new AppError("AUTH_INVALID_CODE", null, "No email is waiting for a code."));
}
