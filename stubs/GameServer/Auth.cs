// A stand-in for the game's backend: accounts, sign-up and sign-in, the rotating tokens, the codes a
// person would get by mail (written to the log) and the second factor.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

/// <summary>One account of the stand-in.</summary>
public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; set; }
    internal byte[] Salt { get; set; } = [];
    internal byte[] PasswordHash { get; set; } = [];
    public AccountDtoLocale Locale { get; set; }
    public bool EmailVerified { get; set; }
    public AccountKind Kind { get; set; }
    public StaffRole? StaffRole { get; set; }
    internal string? TotpSecret { get; set; }
    internal string? PendingTotpSecret { get; set; }
    internal List<string> RecoveryCodes { get; } = [];
    public string? PendingEmail { get; set; }
    public DateTimeOffset? DeletionEffectiveAt { get; set; }

    internal AccountDto Dto() => new()
    {
        Id = Id, Email = Email, Locale = Locale, EmailVerified = EmailVerified, Kind = Kind, StaffRole = StaffRole,
        TwoFactorEnabled = TotpSecret is not null, PendingEmail = PendingEmail, DeletionEffectiveAt = DeletionEffectiveAt,
    };
}

/// <summary>One signed-in device: its refresh token rotates on every refresh, and a spent one ends it.</summary>
public sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid AccountId { get; init; }
    public required string? UserAgent { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastActiveAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public bool Ended { get; set; }
    internal string RefreshToken { get; set; } = "";
    internal HashSet<string> SpentRefreshTokens { get; } = [];
    internal DateTimeOffset? StepUpUntil { get; set; }
}

/// <summary>A mail the stand-in would have sent: to whom, what for, and the code in it.</summary>
public sealed record SentMail(string To, string Purpose, string Code, DateTimeOffset At);

public sealed partial class GameState
{
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    internal static readonly TimeSpan StepUpLifetime = TimeSpan.FromMinutes(10);
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<(string Email, string Purpose), string> _codes = [];

    public List<Account> Accounts { get; } = [];

    public List<Session> Sessions { get; } = [];

    /// <summary>Every mail sent, oldest first; each is also written to the log.</summary>
    public List<SentMail> Mail { get; } = [];

    /// <summary>The code last mailed to an address for a purpose (<c>verification</c>, <c>password-reset</c>, <c>email-change</c>).</summary>
    public string? LastCode(string email, string purpose)
    {
        lock (Gate) return Mail.LastOrDefault(mail => mail.Purpose == purpose && string.Equals(mail.To, email, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    /// <summary>The code an authenticator app shows now for the account's second factor, enrolled or being enrolled.</summary>
    public string? TotpCode(string email)
    {
        lock (Gate)
            return AccountOf(email) is { } account && (account.PendingTotpSecret ?? account.TotpSecret) is { } secret
                ? Totp(secret, Now.ToUnixTimeSeconds() / 30) : null;
    }

    internal Account? AccountOf(string email) =>
        Accounts.FirstOrDefault(account => string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase));

    internal void SendCode(string email, string purpose)
    {
        var code = Digits(6);
        _codes[(email.ToLowerInvariant(), purpose)] = code;
        Mail.Add(new SentMail(email, purpose, code, Now));
        Log.LogInformation("Mail to {Email}: {Purpose} code {Code}", email, purpose, code);
    }

    /// <summary>A mailed code is good once.</summary>
    internal bool TakeCode(string email, string purpose, string code) =>
        _codes.TryGetValue((email.ToLowerInvariant(), purpose), out var sent) && sent == code
        && _codes.Remove((email.ToLowerInvariant(), purpose));

    internal static (byte[] Salt, byte[] Hash) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Derive(password, salt));
    }

    internal static bool PasswordMatches(Account account, string password) =>
        CryptographicOperations.FixedTimeEquals(Derive(password, account.Salt), account.PasswordHash);

    private static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    /// <summary>A new session with its first pair of tokens.</summary>
    internal AuthSessionResponseDto SignIn(Account account, HttpContext http)
    {
        var session = new Session
        {
            AccountId = account.Id, UserAgent = (string?)http.Request.Headers.UserAgent, CreatedAt = Now, LastActiveAt = Now,
        };
        Sessions.Add(session);
        return new AuthSessionResponseDto { Account = account.Dto(), Tokens = Rotate(session) };
    }

    /// <summary>A fresh access token and the next refresh token; the one before is spent.</summary>
    internal AuthTokensDto Rotate(Session session)
    {
        if (session.RefreshToken.Length > 0) session.SpentRefreshTokens.Add(session.RefreshToken);
        session.RefreshToken = Token();
        session.ExpiresAt = Now + RefreshTokenLifetime;
        session.LastActiveAt = Now;
        var issued = Now.ToUnixTimeSeconds();
        var expires = Now + AccessTokenLifetime;
        var payload = JsonSerializer.Serialize(new { sub = session.AccountId, sid = session.Id, iat = issued, exp = expires.ToUnixTimeSeconds() });
        var unsigned = $"{Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8)}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload))}";
        return new AuthTokensDto
        {
            AccessToken = $"{unsigned}.{Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(unsigned)))}",
            AccessTokenExpiresAt = expires,
            RefreshToken = session.RefreshToken,
            RefreshTokenExpiresAt = session.ExpiresAt,
        };
    }

    /// <summary>The account and session a request's bearer names, or the refusal it gets.</summary>
    internal (Account? Account, Session? Session, IResult? Refusal) Caller(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return (null, null, GameServerApp.Refuse(401, "UNAUTHORIZED", "Sign in first."));
        var parts = header["Bearer ".Length..].Split('.');
        if (parts.Length == 3
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}")))),
                Encoding.ASCII.GetBytes(parts[2])))
        {
            using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var sessionId = claims.RootElement.GetProperty("sid").GetGuid();
            if (claims.RootElement.GetProperty("exp").GetInt64() > Now.ToUnixTimeSeconds()
                && Sessions.FirstOrDefault(one => one.Id == sessionId) is { Ended: false } session && session.ExpiresAt > Now
                && Accounts.FirstOrDefault(one => one.Id == session.AccountId) is { } account)
            {
                session.LastActiveAt = Now;
                return (account, session, null);
            }
        }
        return (null, null, GameServerApp.Refuse(401, "AUTH_INVALID_ACCESS_TOKEN", "The access token is not valid."));
    }

    /// <summary>Whether a code is the account's second factor now (one step either side), or one of its recovery codes, which it spends.</summary>
    internal bool SecondFactor(Account account, string? code, bool pending = false)
    {
        var secret = pending ? account.PendingTotpSecret : account.TotpSecret;
        if (secret is null || string.IsNullOrWhiteSpace(code)) return false;
        var step = Now.ToUnixTimeSeconds() / 30;
        if (Enumerable.Range(-1, 3).Any(offset => Totp(secret, step + offset) == code)) return true;
        return !pending && account.RecoveryCodes.Remove(code);
    }

    /// <summary>The refusal a missing or wrong second factor gets, or null when it is off or right.</summary>
    internal IResult? SecondFactorRefusal(Account account, string? code)
    {
        if (account.TotpSecret is null) return null;
        if (string.IsNullOrWhiteSpace(code))
        {
            Log.LogInformation("Two-factor code for {Email} now: {Code}", account.Email, Totp(account.TotpSecret, Now.ToUnixTimeSeconds() / 30));
            return GameServerApp.Refuse(401, "TOTP_CODE_REQUIRED", "This account asks for a two-factor code.");
        }
        return SecondFactor(account, code) ? null : GameServerApp.Refuse(401, "TOTP_CODE_INVALID", "The two-factor code is not right.");
    }

    internal void EndSessions(Guid accountId, Guid? except = null)
    {
        foreach (var session in Sessions.Where(one => one.AccountId == accountId && one.Id != except)) session.Ended = true;
    }

    /// <summary>RFC 6238 over HMAC-SHA1: six digits for a 30-second step.</summary>
    private static string Totp(string secret, long step)
    {
        Span<byte> counter = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(Base32(secret), counter);
        var offset = hash[^1] & 0x0F;
        var value = (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF) % 1_000_000;
        return value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string NewTotpSecret() =>
        string.Concat(RandomNumberGenerator.GetBytes(20).Chunk(5).Select(group =>
        {
            var bits = group.Aggregate(0L, (sum, b) => (sum << 8) | b);
            return string.Concat(Enumerable.Range(0, 8).Select(i => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[(int)((bits >> (35 - 5 * i)) & 31)]));
        }));

    private static byte[] Base32(string text)
    {
        var bytes = new List<byte>();
        long buffer = 0;
        var bits = 0;
        foreach (var c in text)
        {
            buffer = (buffer << 5) | (long)"ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if ((bits += 5) >= 8) bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        return [.. bytes];
    }
}

public sealed partial class GameServerApp
{
    private static readonly (TermsDocument Document, int Version)[] CurrentTerms = [(TermsDocument.TermsOfUse, 1), (TermsDocument.PrivacyPolicy, 1)];

    private static void MapAuth(WebApplication app, GameState state)
    {
        var auth = app.MapGroup("/v1/auth");

        auth.MapGet("/terms", () => Json(new CurrentTermsResponseDto
        {
            Documents = [.. CurrentTerms.Select(terms => new CurrentTermsDto { Document = terms.Document, Version = terms.Version })],
            OpenRegistration = true,
        }));

        auth.MapPost("/register", (RegisterRequestDto body) =>
        {
            lock (state.Gate)
            {
                if (CurrentTerms.Any(terms => !body.AcceptedTerms.Any(accepted => accepted.Document == terms.Document && accepted.Version == terms.Version)))
                    return Refuse(400, "AUTH_TERMS_NOT_ACCEPTED", "Accept the current terms to sign up.");
                if (!body.Email.Contains('@') || body.Password.Length < 8)
                    return Refuse(400, "VALIDATION_FAILED", "An email address and a password of eight characters or more.");
                if (state.AccountOf(body.Email) is not null)
                    return Refuse(409, "AUTH_EMAIL_ALREADY_REGISTERED", "This address already has an account.");
                var (salt, hash) = GameState.HashPassword(body.Password);
                state.Accounts.Add(new Account
                {
                    Email = body.Email.Trim(), Salt = salt, PasswordHash = hash,
                    Locale = body.Locale == RegisterRequestDtoLocale.PtBR ? AccountDtoLocale.PtBR : AccountDtoLocale.En,
                });
                state.SendCode(body.Email, "verification");
                return Results.NoContent();
            }
        });

        auth.MapPost("/verification/resend", (EmailRequestDto body) =>
        {
            lock (state.Gate)
                if (state.AccountOf(body.Email) is { EmailVerified: false } account) state.SendCode(account.Email, "verification");
            return Results.NoContent();
        });

        auth.MapPost("/verification", (VerifyEmailRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (state.AccountOf(body.Email) is not { } account || !state.TakeCode(account.Email, "verification", body.Code))
                    return Refuse(400, "AUTH_INVALID_CODE", "That code is not the one sent.");
                account.EmailVerified = true;
                return Json(state.SignIn(account, http));
            }
        });

        auth.MapPost("/login", (LoginRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (state.AccountOf(body.Email) is not { } account || !GameState.PasswordMatches(account, body.Password))
                    return Refuse(401, "AUTH_INVALID_CREDENTIALS", "The email or the password is not right.");
                if (!account.EmailVerified)
                    return Refuse(403, "AUTH_EMAIL_NOT_VERIFIED", "Verify the address first.");
                return state.SecondFactorRefusal(account, body.TwoFactorCode) ?? Json(state.SignIn(account, http));
            }
        });

        auth.MapPost("/refresh", (RefreshTokenRequestDto body) =>
        {
            lock (state.Gate)
            {
                if (state.Sessions.FirstOrDefault(one => one.SpentRefreshTokens.Contains(body.RefreshToken)) is { } replayed)
                {
                    // A spent token coming back means two holders: the session ends for both.
                    replayed.Ended = true;
                    return Refuse(401, "AUTH_REFRESH_TOKEN_REUSED", "This refresh token was already used.");
                }
                if (state.Sessions.FirstOrDefault(one => one.RefreshToken == body.RefreshToken) is not { Ended: false } session
                    || session.ExpiresAt <= state.Now)
                    return Refuse(401, "AUTH_INVALID_REFRESH_TOKEN", "The refresh token is not valid.");
                return Json(state.Rotate(session));
            }
        });

        auth.MapPost("/logout", (RefreshTokenRequestDto body) =>
        {
            lock (state.Gate)
                if (state.Sessions.FirstOrDefault(one => one.RefreshToken == body.RefreshToken) is { } session) session.Ended = true;
            return Results.NoContent();
        });

        auth.MapPost("/password/forgot", (EmailRequestDto body) =>
        {
            lock (state.Gate)
                if (state.AccountOf(body.Email) is { } account) state.SendCode(account.Email, "password-reset");
            return Results.NoContent();
        });

        auth.MapPost("/password/reset", (ResetPasswordRequestDto body) =>
        {
            lock (state.Gate)
            {
                if (state.AccountOf(body.Email) is not { } account || !state.TakeCode(account.Email, "password-reset", body.Code))
                    return Refuse(400, "AUTH_INVALID_CODE", "That code is not the one sent.");
                (account.Salt, account.PasswordHash) = GameState.HashPassword(body.NewPassword);
                state.EndSessions(account.Id);
                return Results.NoContent();
            }
        });

        auth.MapGet("/me", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (account, _, refusal) = state.Caller(http);
                return refusal ?? Json(account!.Dto());
            }
        });

        auth.MapPost("/totp/enrolment", (PasswordConfirmationRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (account, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (!GameState.PasswordMatches(account!, body.Password))
                    return Refuse(401, "AUTH_INVALID_CREDENTIALS", "The password is not right.");
                account!.PendingTotpSecret = GameState.NewTotpSecret();
                state.Log.LogInformation("Two-factor secret for {Email}: {Secret}", account.Email, account.PendingTotpSecret);
                return Json(new TotpEnrolmentResponseDto
                {
                    Secret = account.PendingTotpSecret,
                    OtpauthUri = $"otpauth://totp/AlteTor:{Uri.EscapeDataString(account.Email)}?secret={account.PendingTotpSecret}&issuer=AlteTor",
                });
            }
        });

        auth.MapPost("/totp/confirmation", (TwoFactorCodeRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (account, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (account!.PendingTotpSecret is null)
                    return Refuse(409, "TOTP_ENROLMENT_REQUIRED", "Start the enrolment first.");
                if (!state.SecondFactor(account, body.Code, pending: true))
                    return Refuse(400, "TOTP_CODE_INVALID", "The two-factor code is not right.");
                (account.TotpSecret, account.PendingTotpSecret) = (account.PendingTotpSecret, null);
                account.RecoveryCodes.Clear();
                account.RecoveryCodes.AddRange(Enumerable.Range(0, 10).Select(_ => $"{GameState.Digits(4)}-{GameState.Digits(4)}"));
                return Json(new TotpConfirmationResponseDto { RecoveryCodes = [.. account.RecoveryCodes] });
            }
        });

        auth.MapPost("/step-up", (TwoFactorCodeRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (account, session, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (account!.TotpSecret is null)
                    return Refuse(409, "TOTP_ENROLMENT_REQUIRED", "Turn two-factor on first.");
                if (!state.SecondFactor(account, body.Code))
                    return Refuse(400, "TOTP_CODE_INVALID", "The two-factor code is not right.");
                session!.StepUpUntil = state.Now + GameState.StepUpLifetime;
                return Json(new StepUpResponseDto { StepUpExpiresAt = session.StepUpUntil.Value });
            }
        });

        auth.MapPost("/totp/disable", (TwoFactorCodeRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (account, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (account!.TotpSecret is null)
                    return Refuse(409, "TOTP_ENROLMENT_REQUIRED", "Two-factor is not on.");
                if (!state.SecondFactor(account, body.Code))
                    return Refuse(400, "TOTP_CODE_INVALID", "The two-factor code is not right.");
                account.TotpSecret = null;
                account.RecoveryCodes.Clear();
                return Results.NoContent();
            }
        });
    }
}
