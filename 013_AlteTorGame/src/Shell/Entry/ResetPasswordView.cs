/*
 * Sets a new password using the code sent by e-mail, through the shared entry flow. Compose builds
 * a six-digit code input that hands focus to the password once it is filled, and SendAsync sends
 * both values. Shown recomputes the subtitle and clears both inputs, so each visit starts empty,
 * and known code errors select the code again.
 */
using System.Threading.Tasks;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// Nowe hasło po wpisaniu kodu z e-maila.
/// </summary>
public partial class ResetPasswordView : EntryView
{
    public Label Subtitle { get; private set; } = null!;
    public KitCodeInput Code { get; private set; } = null!;
    public KitPasswordInput Password { get; private set; } = null!;
    public KitButton SubmitButton { get; private set; } = null!;

    public override void Shown()
    {
        base.Shown();
        // Po powrocie z weryfikacji adres mógł się zmienić.
        Refresh(Subtitle, SubtitleText);
        Code.Clear();
        Password.Text = "";
    }

    /// <summary>
    /// Selecting all digits lets the user overwrite the whole code at once, and SendAsync reuses
    /// this after a rejected code.
    /// </summary>
    public override void FocusFirst() => Code.SelectAll();

    protected override void Compose()
    {
        Title(() => L.Auth.Reset.Title);
        // The text is passed as a method, so Refresh in Shown can recompute it with the current
        // address.
        Subtitle = Line(SubtitleText, TextStyle.Label);
        Subtitle.Name = nameof(Subtitle);
        AlertSlot();
        SubmitButton = Submit(() => L.Auth.Reset.Submit);
        Form = new KitForm(SubmitButton, SendAsync);
        Code = new KitCodeInput(6) { Name = nameof(Code) };
        // Po wpisaniu sześciu cyfr kursor przechodzi wprost do hasła.
        Code.Completed += _ => Password.Field.GrabFocus();
        Field(() => L.Auth.Code, Code, EntryRules.Code);
        Password = new KitPasswordInput { Name = "NewPassword" };
        Field(() => L.Auth.Reset.NewPassword, Password, EntryRules.Password, () => EntryRules.PasswordHint);
        AddChild(SubmitButton);
        Links(new KitLink(() => L.Auth.Forgot.BackToLogin, action: () => Flow.Show(EntryScreen.SignIn))
        { Name = "BackToSignIn" });
    }

    /// <summary>
    /// The address under verification takes precedence, and only when it is null does the sign-in
    /// e-mail from Flow.Email appear.
    /// </summary>
    private UiText SubtitleText() => L.Auth.Reset.Subtitle(Flow.VerifyingEmail.Value ?? Flow.Email.Value);

    private Task SendAsync()
    {
        return AnswerAsync(() => Flow.ResetPasswordAsync(Code.Code, Password.Value), error =>
        {
            // Zły albo wygasły kod: zaznacz go.
            if (error.Code is "AUTH_INVALID_CODE" or "AUTH_CODE_EXPIRED")
            {
                FocusFirst();
            }
        });
    }
}
