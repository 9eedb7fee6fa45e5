/*
 * Tests account jobs against a game server on a free loopback port, with a new server and app for
 * each test. The first test goes through the security work in order. Two-factor is enrolled using
 * codes the server's state computes, then the password is changed. A second session is listed and
 * ended, and finally account deletion is requested and cancelled. The second test founds a company
 * after a ticker reserved on the server has been refused.
 */
using AlteTor.App.Accounts;
using AlteTor.App.Companies;
using AlteTor.Api.Companies;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.App.Online;

public sealed class AccountJobTests : IDisposable
{
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");
    private readonly OnlineApp _app;

    public AccountJobTests() => _app = new OnlineApp(_server);

    public void Dispose()
    {
        // The app is disposed before the server it talks to.
        _app.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task Sets_up_two_factor_changes_the_password_ends_a_session_and_deletes_the_account_then_cancels()
    {
        const string email = "cai@example.org";
        await _app.SignUpAsync(email);
        var (security, sessions, deletion) = (_app.AccountSecurity, _app.AccountSessions, _app.AccountDeletion);

        // Deleting needs two-factor first.
        deletion.Open();
        // With two-factor off, opening deletion switches the form to two-factor enrolment instead.
        Assert.Equal(AccountForm.TwoFactor, security.Form.Value);
        Assert.Null(await _app.Run(security.BeginTwoFactorAsync(OnlineApp.Password)));
        Assert.StartsWith("otpauth://totp/", security.Enrolment.Value!.OtpauthUri);
        // TotpCode reads the current code for the account from the server's state.
        Assert.Null(await _app.Run(security.ConfirmTwoFactorAsync(_server.State.TotpCode(email)!)));
        Assert.True(security.TwoFactorOn.Value);
        Assert.NotEmpty(security.RecoveryCodes.Value!);
        security.FinishTwoFactor();
        // The password change takes the current password and a fresh two-factor code.
        Assert.Null(await _app.Run(security.ChangePasswordAsync(OnlineApp.Password, "a better password", _server.State.TotpCode(email)!)));

        // A second sign-in elsewhere, listed and ended from here.
        await _app.Online.Auth.LoginAsync(email, "a better password", _server.State.TotpCode(email), CancellationToken.None);
        await _app.Run(sessions.LoadAsync());
        Assert.Equal(2, sessions.List.Value!.Count);
        // The first listed session has no user agent.
        Assert.Null(sessions.List.Value![0].UserAgent);
        // The session that is not current is the one opened by the second sign-in; ending it
        // leaves one in the list.
        Assert.Null(await _app.Run(sessions.EndAsync(sessions.List.Value!.Single(session => !session.Current).Id)));
        Assert.Single(sessions.List.Value!);

        deletion.Open();
        // Now that two-factor is on, opening deletion shows the deletion form.
        Assert.Equal(AccountForm.Deletion, security.Form.Value);
        Assert.Null(await _app.Run(deletion.RequestAsync("a better password", _server.State.TotpCode(email)!)));
        // A request sets EffectiveAt rather than deleting at once, which is what lets cancelling
        // clear it again.
        Assert.NotNull(deletion.EffectiveAt.Value);
        Assert.Null(await _app.Run(deletion.CancelAsync()));
        Assert.Null(deletion.EffectiveAt.Value);
    }

    [Fact]
    public async Task Founds_a_company_after_a_refused_ticker_shows_its_message()
    {
        await _app.EnrolledAsync("dov@example.org");
        // Followed as AppHost follows it: read once the entry is through.
        var company = _app.Company;
        // The company view is read only once its load is Ready; None means the account has no
        // company yet.
        await _app.Until(() => company.View.Value.Load == CompanyLoad.Ready);
        Assert.True(company.View.Value.None);

        var freeAt = DateTimeOffset.UtcNow.AddDays(3);
        // Reserving the ticker on the server, until three days ahead, makes the first send fail.
        lock (_server.State.Gate) _server.State.ReservedNames["DOVE"] = freeAt;
        using var form = new CompanyForm(new CompanyFormOptions(_app.CompanyGateway, company, _app.Reactor, _app.Main, TimeProvider.System, Guid.NewGuid));
        form.Edit(CompanyField.Name, "Dove Freight");
        form.Edit(CompanyField.Ticker, "DOVE");
        form.Edit(CompanyField.CeoName, "Dov Ramos");
        Assert.False(await _app.Run(form.SendAsync()));
        // The form's ticker check maps to the text key for a reserved ticker.
        Assert.Equal("company.new.tickerReserved", CompanyTexts.Check(CompanyField.Ticker, form.View.Value.TickerCheck)?.Key);

        form.Edit(CompanyField.Ticker, "DOVF");
        Assert.True(await _app.Run(form.SendAsync()));
        // After the send succeeds, the company view holds the new company.
        Assert.Equal(("Dove Freight", "DOVF"), (company.View.Value.Company!.Name, company.View.Value.Company.Ticker));
    }
}
