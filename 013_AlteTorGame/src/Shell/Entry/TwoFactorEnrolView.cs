/*
 * A three-step two-factor enrolment screen: a password form, then a QR code and secret key with a
 * six-character code form, then the recovery codes. Sync picks the step from Flow.Enrolment and
 * Flow.RecoveryCodes, shows only that step's controls and sets the active Form to the matching
 * KitForm. Compose builds every control once and runs Sync through a reactor effect for as long as
 * the node is bound. BeginAsync and ConfirmAsync send the entered values to Flow through
 * AnswerAsync. The Done button calls Flow.FinishEnrolment.
 */
using System.Threading.Tasks;
using AlteTor.Api.Auth;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// Scan, confirm, then keep the new recovery codes.
/// </summary>
public partial class TwoFactorEnrolView : EntryView
{
    /// <summary>
    /// Controls grouped by step; Sync sets Visible on each group so that only the current step's
    /// group is visible.
    /// </summary>
    private Control[] _passwordStep = [];
    private Control[] _scanStep = [];
    private Control[] _codesStep = [];

    /// <summary>
    /// Effect handle created when the node is bound, then disposed and cleared when it is unbound.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// Secret in its displayed form, split into groups of four. Key's text reads this field, so
    /// Sync sets it before refreshing Key.
    /// </summary>
    private string _shownKey = "";
    private KitForm _passwordForm = null!;
    private KitForm _codeForm = null!;

    public Label Subtitle { get; private set; } = null!;
    public KitPasswordInput Password { get; private set; } = null!;
    public KitButton ContinueButton { get; private set; } = null!;
    public QrView Qr { get; private set; } = null!;
    public Label Key { get; private set; } = null!;
    public KitCodeInput Code { get; private set; } = null!;
    public KitButton TurnOnButton { get; private set; } = null!;
    public Label Codes { get; private set; } = null!;
    public KitButton DoneButton { get; private set; } = null!;
    /// <summary>
    /// 0 is the password step, 1 is scan and confirm, and 2 is the recovery codes. Only Sync sets
    /// it.
    /// </summary>
    public int Step { get; private set; }

    public override void Shown()
    {
        base.Shown();
        // Clears both inputs on every show, before Sync picks the step and the focus.
        Password.Text = "";
        Code.Clear();
        Sync();
    }

    public override void FocusFirst()
    {
        if (Step == 0) Password.Field.GrabFocus();
        else if (Step == 1) Code.SelectAll();
        else DoneButton.GrabFocus();
    }

    protected override void Compose()
    {
        Title(() => L.Auth.Enrol.Title);
        Subtitle = Line(SubtitleText, TextStyle.Body);
        Subtitle.Name = nameof(Subtitle);
        AlertSlot();

        ContinueButton = Submit(() => L.Auth.Enrol.Continue);
        ContinueButton.Name = "Continue";
        // Form is assigned here and again for the code form. Sync later replaces it with the form
        // for the current step.
        Form = _passwordForm = new KitForm(ContinueButton, BeginAsync);
        Password = new KitPasswordInput { Name = nameof(Password) };
        var passwordField = Field(() => L.Auth.Password, Password, EntryRules.SignInPassword);
        AddChild(ContinueButton);

        _passwordStep = [passwordField, ContinueButton];

        Qr = new QrView { Name = nameof(Qr), SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        AddChild(Qr);

        var keyLabel = KitText.Make(TextStyle.Label, () => L.Auth.Enrol.Key);
        AddChild(keyLabel);
        Key = KitText.Make(TextStyle.Mono, () => UiText.Verbatim(_shownKey));
        Key.Name = nameof(Key);
        AddChild(Key);

        var copyKey = new KitButton(ButtonKind.Secondary, () => L.Auth.Enrol.CopyKey) { Name = "CopyKey" };
        copyKey.Pressed += () => Copy(Flow.Enrolment.Value?.Secret);
        AddChild(copyKey);

        TurnOnButton = Submit(() => L.Auth.Enrol.TurnOn);
        TurnOnButton.Name = "TurnOn";
        Form = _codeForm = new KitForm(TurnOnButton, ConfirmAsync);
        Code = new KitCodeInput(6) { Name = nameof(Code) };
        // Filling every slot submits the code form without a press of the Turn on button.
        Code.Completed += _ => _codeForm.SubmitAsync();
        var codeField = Field(() => L.Auth.Code, Code, EntryRules.Code);
        AddChild(TurnOnButton);

        _scanStep = [Qr, keyLabel, Key, copyKey, codeField, TurnOnButton];

        Codes = KitText.Make(TextStyle.Mono, () => UiText.Verbatim(string.Join('\n', Flow.RecoveryCodes.Value ?? [])));
        Codes.Name = nameof(Codes);
        AddChild(Codes);
        var copyCodes = new KitButton(ButtonKind.Secondary, () => L.Auth.Enrol.CopyCodes) { Name = "CopyCodes" };
        copyCodes.Pressed += () =>
        {
            var codes = Flow.RecoveryCodes.Value;
            Copy(codes is null ? null : string.Join('\n', codes));
        };
        AddChild(copyCodes);

        DoneButton = Submit(() => L.Auth.Enrol.Done);
        DoneButton.Name = "Done";
        DoneButton.Pressed += Flow.FinishEnrolment;
        AddChild(DoneButton);

        _codesStep = [Codes, copyCodes, DoneButton];

        Links([new KitLink(() => L.Common.SignOut, action: () => LeaveAsync()) { Name = "SignOut" }]);

        // Disposes the effect on unbind, so the view stops syncing once it is no longer bound.
        NodeBindings.Bind(this, () => _follow = Layer.Reactor.Effect(Sync), () => { _follow?.Dispose(); _follow = null; });
    }

    private UiText SubtitleText() => Step switch
    {
        0 => L.Auth.Enrol.Intro,
        1 => L.Auth.Enrol.Scan,
        _ => L.Auth.Enrol.CodesIntro,
    };

    private void Sync()
    {
        var enrolment = Flow.Enrolment.Value;
        var codes = Flow.RecoveryCodes.Value;
        // Recovery codes take priority: if both values are non-null, the result is step 2, and if
        // neither is set, it is step 0.
        var step = codes is not null ? 2 : enrolment is not null ? 1 : 0;
        Step = step;
        Form = step == 1 ? _codeForm : _passwordForm;

        foreach (var control in _passwordStep) control.Visible = step == 0;
        foreach (var control in _scanStep) control.Visible = step == 1;
        foreach (var control in _codesStep) control.Visible = step == 2;

        // With no enrolment, both the QR and the key are passed empty values.
        Qr.Show(enrolment?.OtpauthUri);
        _shownKey = enrolment is null ? "" : Grouped(enrolment.Secret);
        Refresh(Key, () => UiText.Verbatim(_shownKey));
        Refresh(Codes, () => UiText.Verbatim(string.Join('\n', codes ?? [])));
        Refresh(Subtitle, SubtitleText);
        // Clears the alert and moves focus to the new step, but only while the view is visible.
        if (IsShown)
        {
            ShowAlert(AlertKind.Info, null);
            FocusFirst();
        }
    }

    private static string Grouped(string key)
    {
        var groups = new System.Collections.Generic.List<string>();
        // Cuts the key into four-character chunks, and the last chunk may be shorter. For example,
        // "ABCDEFGHIJ" becomes "ABCD EFGH IJ".
        for (var i = 0; i < key.Length; i += 4) groups.Add(key.Substring(i, System.Math.Min(4, key.Length - i)));
        return string.Join(' ', groups);
    }

    private void Copy(string? text)
    {
        // Skips null or empty text, so the clipboard is left untouched and no Copied alert
        // appears.
        if (string.IsNullOrEmpty(text)) return;
        DisplayServer.ClipboardSet(text);
        ShowAlert(AlertKind.Success, L.Auth.Enrol.Copied);
    }

    /// <summary>
    /// The second action focuses the password field and selects all of its text.
    /// </summary>
    private Task BeginAsync() => AnswerAsync(
        () => Flow.BeginEnrolmentAsync(Password.Value),
        _ =>
        {
            Password.Field.GrabFocus();
            Password.Field.SelectAll();
        });

    /// <summary>
    /// The Code value goes to Flow. The second action selects the whole code input.
    /// </summary>
    private Task ConfirmAsync() => AnswerAsync(
        () => Flow.ConfirmEnrolmentAsync(Code.Code),
        _ => Code.SelectAll());

    /// <summary>
    /// Passes no second action, so nothing in the view is refocused.
    /// </summary>
    private Task LeaveAsync() => AnswerAsync(Flow.LeaveEnrolmentAsync, null);
}
