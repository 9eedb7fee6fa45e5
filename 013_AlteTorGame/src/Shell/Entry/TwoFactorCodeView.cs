using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// The second factor of a sign-in in progress. Two ways in: the app's code and a recovery one. The
/// switch between them moves what is on screen but not where we are.
/// </summary>
public partial class TwoFactorCodeView : EntryView
{
    /// <summary>
    /// Controls that belong to each way; Use shows one set and hides the other.
    /// </summary>
    private Control[] _app = [];
    private Control[] _recovery = [];
    private KitForm _appForm;
    private KitForm _recoveryForm;

    public Label Subtitle { get; private set; }
    public KitCodeInput Code { get; private set; }
    public KitTextInput RecoveryCode { get; private set; }
    public KitButton SubmitButton { get; private set; }
    public KitButton RecoverySubmitButton { get; private set; }
    public KitLink UseRecoveryLink { get; private set; }
    public KitLink UseAppLink { get; private set; }

    public bool UsingRecovery { get; private set; }

    public override void Shown()
    {
        base.Shown();

        // A left-over code from the last attempt is dead weight.
        Code.Clear();
        RecoveryCode.Text = "";

        // Every showing starts on the app's code, whichever way the last attempt used.
        Use(false);
    }

    public override void FocusFirst()
    {
        if (UsingRecovery)
        {
            RecoveryCode.GrabFocus();
        }
        else
        {
            Code.SelectAll();
        }
    }

    public void Use(bool recovery)
    {
        // Set first, because SubtitleText and FocusFirst both read it.
        UsingRecovery = recovery;
        // The current form follows the way on screen.
        Form = recovery ? _recoveryForm : _appForm;

        foreach (var control in _app)
        {
            control.Visible = !recovery;
        }

        foreach (var control in _recovery)
        {
            control.Visible = recovery;
        }

        Refresh(Subtitle, SubtitleText);

        // A different code is asked for now, so the focus goes with it.
        if (IsShown)
        {
            FocusFirst();
        }
    }

    protected override void Compose()
    {
        Title(() => L.Auth.TwoFactor.Title);
        // Given as a function so Refresh in Use can pick the other subtitle after a switch.
        Subtitle = Line(SubtitleText, TextStyle.Caption);
        Subtitle.Name = "Subtitle";

        AlertSlot();

        // The app's code. Filling it in sends it.
        SubmitButton = Submit(() => L.Auth.TwoFactor.Submit);
        Form = _appForm = new KitForm(SubmitButton, SendAsync);

        Code = new KitCodeInput(6) { Name = "Code" };
        // This submits the app form itself, not whatever Form is current at the time.
        Code.Completed += _ => _appForm.SubmitAsync();
        var codeField = Field(() => L.Auth.Code, Code, EntryRules.Code);

        AddChild(SubmitButton);

        _app = [codeField, SubmitButton];

        // The recovery code, on its own form.
        RecoverySubmitButton = Submit(() => L.Auth.TwoFactor.Submit);
        RecoverySubmitButton.Name = "RecoverySubmit";
        Form = _recoveryForm = new KitForm(RecoverySubmitButton, SendRecoveryAsync);

        RecoveryCode = new KitTextInput { Name = "RecoveryCode" };
        var recoveryField = Field(() => L.Auth.TwoFactor.RecoveryCode, RecoveryCode, EntryRules.RecoveryCode);

        AddChild(RecoverySubmitButton);

        _recovery = [recoveryField, RecoverySubmitButton];

        UseRecoveryLink = new KitLink(() => L.Auth.TwoFactor.UseRecovery, action: () => Use(true))
        {
            Name = "UseRecovery",
        };

        UseAppLink = new KitLink(() => L.Auth.TwoFactor.UseApp, action: () => Use(false))
        {
            Name = "UseApp",
        };

        // Each way shows the link to the other one.
        _app = [.. _app, UseRecoveryLink];
        _recovery = [.. _recovery, UseAppLink];

        Links(
            UseRecoveryLink,
            UseAppLink,
            new KitLink(() => L.Auth.Forgot.BackToLogin, action: () => Flow.Show(EntryScreen.SignIn))
            {
                Name = "BackToSignIn",
            });

        // Both forms were assigned to Form above, leaving the recovery one current and both sets
        // visible; this puts the app way back on both counts.
        Use(false);
    }

    private UiText SubtitleText() => UsingRecovery ? L.Auth.TwoFactor.RecoverySubtitle : L.Auth.TwoFactor.Subtitle;

    /// <summary>
    /// Any failure sends focus back to the code box of whichever way is current.
    /// </summary>
    private Task SendAsync() => AnswerAsync(() => Flow.SignInWithCodeAsync(Code.Code), _ => FocusFirst());

    /// <summary>
    /// Both ways end in the same sign-in call; only the text they send differs.
    /// </summary>
    private Task SendRecoveryAsync() => AnswerAsync(
        () => Flow.SignInWithCodeAsync(RecoveryCode.Text),
        _ =>
        {
            // A wrong recovery code: the focus goes back and the box is selected.
            RecoveryCode.GrabFocus();
            RecoveryCode.SelectAll();
        });
}
