/*
 * Client for the signed-in account's own settings: password, email change and its confirmation,
 * sessions, and account deletion. Each method builds a path and hands it, with an optional body,
 * to one Wire over the given HttpClient; the typed calls return the decoded body and the others
 * only a Task. ReadResponseAsString passes through to that Wire's AsString flag, so setting it
 * affects every call on this client.
 */
namespace AlteTor.Contracts.Api;

/// <summary>What the signed-in account does to itself, under <c>/v1/account</c>.</summary>
public sealed class AccountClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task ChangePasswordAsync(ChangePasswordRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/account/password", body, cancel);

    public Task RequestEmailChangeAsync(ChangeEmailRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/account/email", body, cancel);

    public Task ConfirmEmailChangeAsync(ConfirmEmailChangeRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/account/email/confirmation", body, cancel);

    public Task<SessionListResponseDto> ListSessionsAsync(CancellationToken cancel) =>
        _wire.SendAsync<SessionListResponseDto>(HttpMethod.Get, "/v1/account/sessions", null, cancel);

    /// <summary>
    /// The id goes through Wire.Segment before entering the path; the other paths here are fixed
    /// strings.
    /// </summary>
    public Task EndSessionAsync(string id, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Delete, $"/v1/account/sessions/{Wire.Segment(id)}", null, cancel);

    /// <summary>
    /// This uses DELETE on the same path the list call reads, with no id, so it targets the whole
    /// sessions collection rather than one.
    /// </summary>
    public Task EndAllSessionsAsync(CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Delete, "/v1/account/sessions", null, cancel);

    public Task<AccountDeletionDto> RequestAccountDeletionAsync(RequestAccountDeletionDto body, CancellationToken cancel) =>
        _wire.SendAsync<AccountDeletionDto>(HttpMethod.Post, "/v1/account/deletion", body, cancel);

    /// <summary>
    /// Cancelling uses DELETE on the same path the request posts to.
    /// </summary>
    public Task CancelAccountDeletionAsync(CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Delete, "/v1/account/deletion", null, cancel);
}

public sealed class ChangePasswordRequestDto
{
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    /// <summary>
    /// TwoFactorCode is nullable, so the body can be sent without one.
    /// </summary>
    public string? TwoFactorCode { get; set; }
}

public sealed class ChangeEmailRequestDto
{
    public string NewEmail { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}

public sealed class ConfirmEmailChangeRequestDto
{
    public string Code { get; set; } = "";
}

public sealed class SessionListResponseDto
{
    public ICollection<SessionDto> Sessions { get; set; } = [];
}

public sealed class SessionDto
{
    public Guid Id { get; set; }
    public bool Current { get; set; }
    public string? UserAgent { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastActiveAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class RequestAccountDeletionDto
{
    public string Password { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}

public sealed class AccountDeletionDto
{
    public DateTimeOffset EffectiveAt { get; set; }
}
