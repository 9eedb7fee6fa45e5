using System.Threading.Tasks;
using Godot;
using AlteTor.App.Entry;
using AlteTor.Game.Kit;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Entry;

// Asks for a password reset for the email the user enters; the session stays exactly as it was.
public partial class ForgotPasswordView : EntryView
{
    public KitTextInput Email { get; private set; } = null!;
    public KitButton SubmitButton { get; private set; } = null!;

    // Shown again, the field prefills from the flow.
    public override void Shown()
    {
        base.Shown();
        // The flow's email may have been edited on another screen since this one was built.
        Email.Text = Flow.Email.Value;
    }

    protected override void Compose()
    {
        Title(() => L.Auth.Forgot.Title);
        Line(() => L.Auth.Forgot.Subtitle);

        AlertSlot();

        SubmitButton = Submit(() => L.Auth.Forgot.Submit);
        // The form exists before Field runs so the email field joins its gate. The button is added
        // as a child only later, which places it below the field.
        Form = new KitForm(SubmitButton, SendAsync);
        Email = EmailInput();

        Field(() => L.Auth.Email, Email, EntryRules.Email);
        AddChild(SubmitButton);

        Links(new KitLink(() => L.Auth.Forgot.BackToLogin, action: () => Flow.Show(EntryScreen.SignIn))
            { Name = "BackToSignIn" });
    }

    /// <summary>
    /// The address is read at send time. With no failed callback, a failure only raises the alert.
    /// </summary>
    private Task SendAsync() => AnswerAsync(() => Flow.RequestPasswordResetAsync(Email.Text));
}
