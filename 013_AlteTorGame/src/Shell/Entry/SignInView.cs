/*
 * Signs a user in by email and password. Compose builds the title, alert slot and both fields,
 * ties the submit button to SendAsync through a form, and adds links to the forgot-password and
 * register screens. Shown restores the email from the flow, empties the password and shows any
 * pending flow notice as an alert. SendAsync hands both values to the flow, and on an
 * invalid-credentials error it puts the cursor back in the password with its text selected.
 */
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// Where you sign in.
/// </summary>
public partial class SignInView : EntryView
{
    public KitTextInput Email { get; private set; }
    public KitPasswordInput Password { get; private set; }
    public KitButton SubmitButton { get; private set; }

    public override void Shown()
    {
        base.Shown();

        Email.Text = Flow.Email.Value;
        // Only the email carries over between showings, so the password always has to be typed
        // again.
        Password.Text = "";

        if (Flow.Notice.Value is { } notice)
        {
            // A changed password shows as a success; every other notice shows as plain
            // information.
            ShowAlert(notice is EntryNotice.PasswordChanged ? AlertKind.Success : AlertKind.Info,
                EntryMessages.Notice(notice));
        }
    }

    protected override void Compose()
    {
        Title(() => L.Auth.Login.Title);
        Line(() => L.Auth.Login.Subtitle, TextStyle.Caption);

        AlertSlot();

        SubmitButton = Submit(() => L.Auth.Login.Submit);
        Form = new KitForm(SubmitButton, SendAsync);

        Email = EmailInput();
        Field(() => L.Auth.Email, Email, EntryRules.Email);

        Password = new KitPasswordInput { Name = "Password" };
        Field(() => L.Auth.Password, Password, EntryRules.SignInPassword);

        // The button goes once the fields are laid.
        AddChild(SubmitButton);

        Links(
            new KitLink(() => L.Auth.Login.ForgotPassword, action: () => Flow.Show(EntryScreen.ForgotPassword))
            {
                Name = "ForgotPassword",
            });

        Footer(() => L.Auth.Login.NoAccount,
            new KitLink(() => L.Auth.Login.Register, action: () => Flow.Show(EntryScreen.Register))
            {
                Name = "Register",
            });
    }

    private Task SendAsync() =>
        AnswerAsync(() => Flow.SignInAsync(Email.Text, Password.Value), error =>
        {
            // Only this error code moves focus to the password so it can be retyped at once.
            if (error.Code == "AUTH_INVALID_CREDENTIALS")
            {
                Password.Field.GrabFocus();
                Password.Field.SelectAll();
            }
        });
}
