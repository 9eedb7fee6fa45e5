/*
 * Tests the entry flow the app goes through at start against a game server on a free loopback
 * port. Entry first checks for updates. It then leads a player to sign-in, two-factor enrolment,
 * sign-in with a two-step code, or password reset. A restarted app over the same root keeps the
 * session.
 */
using AlteTor.App.Entry;
using AlteTor.App.Startup;
using AlteTor.Stubs.GameServer;
using AlteTor.Update;

namespace AlteTor.Tests.App.Online;

public sealed class EntryJobTests : IDisposable
{
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Starts_signed_out_on_sign_in_and_lands_signed_in_with_a_remembered_session()
    {
        using var first = new OnlineApp(_server);
        await first.Run(first.Entry.StartAsync());
        // The server's update feed has no releases, so the check ends UpToDate before entry shows
        // sign-in.
        Assert.Equal(UpdatePhase.UpToDate, first.Online.Updates.Phase.Value);
        Assert.Equal(StartupPhase.Ready, first.Online.Startup.Phase.Value);
        Assert.Equal(EntryScreen.SignIn, first.Entry.Screen.Value);
        await first.SignUpAsync("ana@example.org");

        // Restart keeps the app's root, so the remembered session signs the player in without
        // asking.
        using var second = first.Restart();
        await second.Run(second.Entry.StartAsync());
        Assert.True(second.Online.Session.IsSignedIn.Value);
        Assert.Equal("ana@example.org", second.Email);
        // A player without two-step verification is offered it before the game.
        Assert.Equal(EntryScreen.TwoFactorEnrol, second.Entry.Screen.Value);
    }

    [Fact]
    public async Task Signs_in_with_a_two_step_code_and_resets_the_password()
    {
        // Empty input breaks both rules; a non-null result is an error.
        Assert.NotNull(EntryRules.Email(""));
        Assert.NotNull(EntryRules.SignInPassword(""));
        using var app = new OnlineApp(_server);
        const string email = "bea@example.org";
        await app.SignUpAsync(email);

        Assert.Null(await app.Run(app.Entry.BeginEnrolmentAsync(OnlineApp.Password)));
        Assert.StartsWith("otpauth://totp/", app.Entry.Enrolment.Value!.OtpauthUri);
        Assert.Null(await app.Run(app.Entry.ConfirmEnrolmentAsync(_server.State.TotpCode(email)!)));
        Assert.NotEmpty(app.Entry.RecoveryCodes.Value!);
        app.Entry.FinishEnrolment();
        Assert.Equal(EntryScreen.SignedIn, app.Entry.Screen.Value);

        await app.Run(app.Online.Session.LogoutAsync());
        // Logging out brings the entry back to sign-in; the test waits for that instead of
        // assuming it is immediate.
        await app.Until(() => app.Entry.Screen.Value == EntryScreen.SignIn);
        Assert.Null(await app.Run(app.Entry.SignInAsync(email, OnlineApp.Password)));
        // Because the account now has two-factor, the password alone leads to the code screen.
        Assert.Equal(EntryScreen.TwoFactorCode, app.Entry.Screen.Value);
        Assert.Null(await app.Run(app.Entry.SignInWithCodeAsync(_server.State.TotpCode(email)!)));
        Assert.Equal(EntryScreen.SignedIn, app.Entry.Screen.Value);

        await app.Run(app.Online.Session.LogoutAsync());
        Assert.Null(await app.Run(app.Entry.RequestPasswordResetAsync(email)));
        Assert.Equal(EntryScreen.ResetPassword, app.Entry.Screen.Value);
        // LastCode returns the password-reset code the server last issued for the account.
        Assert.Null(await app.Run(app.Entry.ResetPasswordAsync(_server.State.LastCode(email, "password-reset")!, "a newer password")));
        Assert.Equal((EntryScreen.SignIn, EntryNotice.PasswordChanged), (app.Entry.Screen.Value, app.Entry.Notice.Value));
        // Once reset, the old password is refused with AUTH_INVALID_CREDENTIALS.
        Assert.Equal("AUTH_INVALID_CREDENTIALS", (await app.Run(app.Entry.SignInAsync(email, OnlineApp.Password)))!.Code);
    }
}
