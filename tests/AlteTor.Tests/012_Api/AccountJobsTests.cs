using AlteTor.Api;
using AlteTor.Api.Auth;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class AccountJobsTests
{
    private static async Task<string> CodeOf(Task call) => (await Assert.ThrowsAsync<ApiRequestException>(() => call)).Error.Code;

    [Fact]
    public async Task Sign_up_verify_sign_in_refresh_and_sign_out()
    {
        using var online = new OnlineStack();
        var verified = await online.SignedUpAsync("ada@example.org");
        Assert.True(verified.Account.EmailVerified);
        Assert.Equal(TimeSpan.FromMinutes(15), verified.Tokens.AccessTokenLifetime);
        Assert.Equal("ada@example.org", (await online.Auth.GetAccountAsync(CancellationToken.None)).Email);

        Assert.Equal("AUTH_INVALID_CREDENTIALS", await CodeOf(online.Auth.LoginAsync("ada@example.org", "wrong", null, CancellationToken.None)));
        var signedIn = await online.Auth.LoginAsync("ada@example.org", OnlineStack.Password, null, CancellationToken.None);
        var refreshed = await online.Auth.RefreshAsync(signedIn.Tokens.RefreshToken, CancellationToken.None);
        Assert.NotEqual(signedIn.Tokens.RefreshToken, refreshed.RefreshToken);

        await online.Auth.LogoutAsync(refreshed.RefreshToken, CancellationToken.None);
        var after = await Assert.ThrowsAsync<ApiRequestException>(() => online.Auth.RefreshAsync(refreshed.RefreshToken, CancellationToken.None));
        Assert.True(AuthErrors.EndsSession(after.Error));
    }

    [Fact]
    public async Task A_spent_refresh_token_ends_the_session_for_security()
    {
        using var online = new OnlineStack();
        var session = await online.SignedUpAsync("bo@example.org");
        var next = await online.Auth.RefreshAsync(session.Tokens.RefreshToken, CancellationToken.None);

        var replay = await Assert.ThrowsAsync<ApiRequestException>(() => online.Auth.RefreshAsync(session.Tokens.RefreshToken, CancellationToken.None));
        Assert.True(AuthErrors.EndedForSecurity(replay.Error));
        Assert.Equal(401, replay.Status);
        Assert.Equal("AUTH_INVALID_REFRESH_TOKEN", await CodeOf(online.Auth.RefreshAsync(next.RefreshToken, CancellationToken.None)));
    }

    [Fact]
    public async Task Two_factor_enrol_confirm_sign_in_with_a_code_and_step_up()
    {
        using var online = new OnlineStack();
        await online.SignedUpAsync("cy@example.org");
        var enrolment = await online.TwoFactor.EnrolAsync(OnlineStack.Password, CancellationToken.None);
        Assert.StartsWith("otpauth://totp/", enrolment.OtpauthUri);
        var recovery = await online.TwoFactor.ConfirmAsync(online.Server.State.TotpCode("cy@example.org")!, CancellationToken.None);
        Assert.Equal(10, recovery.Count);

        var paused = await Assert.ThrowsAsync<ApiRequestException>(
            () => online.Auth.LoginAsync("cy@example.org", OnlineStack.Password, null, CancellationToken.None));
        Assert.True(AuthErrors.IsTwoFactorCodeRequired(paused.Error));
        var session = await online.Auth.LoginAsync(
            "cy@example.org", OnlineStack.Password, online.Server.State.TotpCode("cy@example.org"), CancellationToken.None);
        Assert.True(session.Account.TwoFactorEnabled);

        online.Tokens.Access = session.Tokens.AccessToken;
        Assert.True(await online.TwoFactor.StepUpAsync(recovery[0], CancellationToken.None) > DateTimeOffset.UtcNow);
        Assert.Equal("TOTP_CODE_INVALID", await CodeOf(online.TwoFactor.StepUpAsync(recovery[0], CancellationToken.None)));
    }

    [Fact]
    public async Task Change_password_list_and_end_sessions_request_and_cancel_deletion()
    {
        using var online = new OnlineStack();
        await online.SignedUpAsync("di@example.org");
        await online.Account.ChangePasswordAsync(OnlineStack.Password, "a better password", null, CancellationToken.None);
        await online.Auth.LoginAsync("di@example.org", "a better password", null, CancellationToken.None);

        var sessions = await online.Account.ListSessionsAsync(CancellationToken.None);
        Assert.Equal(2, sessions.Count);
        await online.Account.EndSessionAsync(sessions.Single(session => !session.Current).Id, CancellationToken.None);
        Assert.Single(await online.Account.ListSessionsAsync(CancellationToken.None));

        var effective = await online.Account.RequestDeletionAsync("a better password", null, CancellationToken.None);
        Assert.True(effective > DateTimeOffset.UtcNow.AddDays(29));
        Assert.NotNull((await online.Auth.GetAccountAsync(CancellationToken.None)).DeletionEffectiveAt);
        await online.Account.CancelDeletionAsync(CancellationToken.None);
        Assert.Equal("ACCOUNT_DELETION_NOT_PENDING", await CodeOf(online.Account.CancelDeletionAsync(CancellationToken.None)));
    }

    [Fact]
    public async Task A_refused_access_token_is_renewed_once_and_the_call_sent_again()
    {
        using var online = new OnlineStack();
        var session = await online.SignedUpAsync("ed@example.org");
        online.Tokens.Access = session.Tokens.AccessToken + "x";
        online.Tokens.Fresh = session.Tokens.AccessToken;

        Assert.Equal("ed@example.org", (await online.Auth.GetAccountAsync(CancellationToken.None)).Email);
        Assert.Equal(1, online.Tokens.ForcedRefreshes);
    }
}
