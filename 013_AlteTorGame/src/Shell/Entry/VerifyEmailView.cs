/*
 * Drives the mail-code step of an email sign-up. Compose builds the title, the subtitle, a
 * length-6 code input, the submit and resend buttons, and a link back to registration. An effect
 * bound to the node's lifetime keeps the subtitle and resend state in step with Flow, and _Process
 * polls the resend countdown while the view is visible. Submitting sends the code through
 * Flow.VerifyAsync, and resending calls Flow.ResendCodeAsync.
 */
using System;
using System.Threading.Tasks;
using AlteTor.App.Entry;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;
using static AlteTor.Localization.L.Auth;

namespace AlteTor.Game.Shell.Entry;

/// The single step completing an email sign-up: the mail code, and nothing
/// else, so there is no demo path here.
public partial class VerifyEmailView : EntryView
{
    /// <summary>
    /// Holds the last countdown value pushed to the resend button; _Process compares against it so
    /// that it syncs only when the value changes.
    /// </summary>
    private int _secondsLeft = -1;
    public Label Subtitle { get; private set; } = null!;
    public KitCodeInput Code { get; private set; } = null!;
    public KitButton SubmitButton { get; private set; } = null!;
    public KitButton ResendButton { get; private set; } = null!;

    private bool _resending;
    private Effect? _follow;

    public override void Shown()
    {
        base.Shown();
        Code.Clear();
        SyncResend();
        // Processing is switched on each time the view is shown, and _Process switches it off once
        // the view leaves the tree.
        SetProcess(true);
    }

    public override void FocusFirst() => Code.SelectAll();

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
        {
            SetProcess(false);
            return;
        }
        if (Flow.ResendSecondsLeft() != _secondsLeft)
        {
            SyncResend();
        }
    }

    protected override void Compose()
    {
        Title(() => Verify.Title);
        Subtitle = Line(SubtitleText);
        Subtitle.Name = "Subtitle";
        AlertSlot();

        SubmitButton = Submit(() => Verify.Submit);
        Form = new KitForm(SubmitButton, SendAsync);
        Code = new KitCodeInput(6) { Name = "Code" };
        // Filling the input submits the form without a button press.
        Code.Completed += _ => Form.SubmitAsync();
        Field(() => AlteTor.Localization.L.Auth.Code, Code, EntryRules.Code);

        AddChild(SubmitButton);
        ResendButton = new KitButton(ButtonKind.Secondary, ResendText)
        {
            Name = "Resend",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ResendButton.Pressed += () => ResendAsync();
        AddChild(ResendButton);
        Links(
            new KitLink(() => Verify.UseAnotherEmail, null,
                () => Flow.Show(EntryScreen.Register)) { Name = "UseAnotherEmail" });

        // The effect is created on subscribe and disposed on unsubscribe, so it lives only as long
        // as the node's binding.
        NodeBindings.Bind(this,
            subscribe: () => _follow = Layer.Reactor.Effect(Sync),
            unsubscribe: () =>
            {
                _follow?.Dispose();
                _follow = null;
            });
    }

    private UiText SubtitleText()
    {
        // Falls back to the entered email when no verifying address is set.
        var email = Flow.VerifyingEmail.Value ?? Flow.Email.Value;
        return Flow.CodeSent.Value
            ? Verify.Subtitle(email)
            : Verify.SubtitleNoCode(email);
    }

    private UiText ResendText() =>
        _secondsLeft > 0 ? Verify.ResendIn(_secondsLeft) : Verify.Resend;

    private void Sync()
    {
        Refresh(Subtitle, SubtitleText);
        SyncResend();
    }

    private void SyncResend()
    {
        _secondsLeft = Flow.ResendSecondsLeft();
        // The button stays off while the countdown is still positive.
        ResendButton.Off = _secondsLeft > 0;
        ResendButton.Loading = _resending;
    }

    private Task SendAsync() =>
        AnswerAsync(
            () => Flow.VerifyAsync(Code.Code),
            _ => FocusFirst());

    private async Task ResendAsync()
    {
        // Ignores repeated presses while a resend is already in flight.
        if (_resending)
        {
            return;
        }
        _resending = true;
        SyncResend();
        var error = await Flow.ResendCodeAsync();
        // The node may be freed during the await, so nothing after this line may touch it.
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }
        _resending = false;
        SyncResend();
        // The resend flag is cleared even if the view was hidden in the meantime, but the alert
        // and the refocus only happen while it is still shown.
        if (!IsShown)
        {
            return;
        }
        if (error is null)
        {
            ShowAlert(AlertKind.Success, Verify.Resent);
            FocusFirst();
        }
        else
        {
            ShowError(error);
        }
    }
}
