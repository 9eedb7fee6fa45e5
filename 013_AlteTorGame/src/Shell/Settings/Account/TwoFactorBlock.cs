using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Entry;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings.Account;

// Two-factor: a status line, the staff-required note, an Open button, and four steps —
// password, then scan + code, then the recovery codes once, then a turn-off code — shown one at a time.
// Each step's form is a KitForm, so Enter submits it.
public partial class TwoFactorBlock : AccountBlock
{
    public KitButton OpenButton { get; private set; } = null!;

    public KitPasswordInput Password { get; private set; } = null!;
    public KitForm PasswordForm { get; private set; } = null!;
    public KitButton ContinueButton { get; private set; } = null!;

    public QrView Qr { get; private set; } = null!;
    public Label Key { get; private set; } = null!;
    public KitCodeInput Code { get; private set; } = null!;
    public KitForm CodeForm { get; private set; } = null!;
    public KitButton TurnOnButton { get; private set; } = null!;

    public Label Codes { get; private set; } = null!;
    public KitButton DoneButton { get; private set; } = null!;

    public KitTextInput OffCode { get; private set; } = null!;
    public KitForm OffForm { get; private set; } = null!;
    public KitButton TurnOffButton { get; private set; } = null!;

    private Label _status = null!;
    private Label _staff = null!;
    /// <summary>
    /// Containers for the four steps. Sync makes at most one of them visible, and none while the
    /// form is closed.
    /// </summary>
    private VBoxContainer _password = null!, _scan = null!, _codes = null!, _off = null!;
    /// <summary>
    /// Holds the enrolment secret as grouped for display. The Key label's text lambda reads it, so
    /// Sync must set it before calling Refresh on Key.
    /// </summary>
    private string _shownKey = "";

    // -1 until first synced: the initial step (Password, or Codes mid-setup) takes the focus.
    private int _step = -1;

    public int Step => _step;

    protected override void Compose()
    {
        _status = KitText.Make(TextStyle.Body, StatusText, wrap: true);
        _status.Name = "Status";
        AddChild(_status);

        _staff = KitText.Make(TextStyle.Body, () => L.Panels.Settings.Account.TwoFactor.StaffRequired, wrap: true);
        _staff.Name = "StaffRequired";
        _staff.ThemeTypeVariation = Variations.TextHint;
        AddChild(_staff);

        AlertHere();

        // The button opens the TwoFactor form. Sync hides it while that form is showing, and also
        // when two-factor is on for a staff account, so such an account has no way to open the
        // turn-off step here.
        OpenButton = Opener(OpenText, () => Security.Open(AccountForm.TwoFactor));

        _password = Section("Password");
        _password.AddChild(Line(() => L.Panels.Settings.Account.TwoFactor.Intro));
        ContinueButton = new KitButton(ButtonKind.Secondary, () => L.Auth.Enrol.Continue);
        // The form pairs its submit button with the async handler. Pressing Continue, or Enter in
        // the password field, runs BeginAsync.
        PasswordForm = new KitForm(ContinueButton, BeginAsync);
        Password = new KitPasswordInput { Name = "Password" };
        Field(_password, PasswordForm, () => L.Auth.Password, Password, EntryRules.SignInPassword);
        Buttons(_password, ContinueButton, "Buttons");

        _scan = Section("Scan");
        _scan.AddChild(Line(() => L.Auth.Enrol.Scan));

        Qr = new QrView { Name = "Qr", SizeFlagsHorizontal = 0 };
        _scan.AddChild(Qr);

        _scan.AddChild(KitText.Make(TextStyle.Caption, () => L.Auth.Enrol.Key, false));
        // The text comes from a lambda over _shownKey rather than a fixed string, so each Refresh
        // in Sync shows the latest grouped secret.
        Key = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(_shownKey));
        Key.Name = "Key";
        _scan.AddChild(Key);

        var copyKey = new KitButton(ButtonKind.Ghost, () => L.Auth.Enrol.CopyKey)
        {
            Name = "CopyKey",
            SizeFlagsHorizontal = 0,
        };
        // Copies the raw secret, not the grouped display text. With no enrolment the value is
        // null, and Copy does nothing.
        copyKey.Pressed += () => Copy(Security.Enrolment.Value?.Secret);
        _scan.AddChild(copyKey);

        TurnOnButton = new KitButton(ButtonKind.Secondary, () => L.Panels.Settings.Account.TwoFactor.TurnOn);
        CodeForm = new KitForm(TurnOnButton, ConfirmAsync);
        Code = new KitCodeInput(6) { Name = "Code" };
        // When the code input reports completion, it submits CodeForm itself, so the user need not
        // press Turn on.
        Code.Completed += _ => CodeForm.SubmitAsync();
        Field(_scan, CodeForm, () => L.Auth.Code, Code, EntryRules.Code);
        Buttons(_scan, TurnOnButton, "Buttons");

        _codes = Section("Codes");
        _codes.AddChild(Line(() => L.Auth.Enrol.CodesIntro));
        Codes = KitText.Make(TextStyle.Caption, CodesText, wrap: false);
        Codes.Name = "List";
        _codes.AddChild(Codes);

        var row = new HBoxContainer { Name = "Buttons", MouseFilter = Control.MouseFilterEnum.Pass };
        row.ThemeTypeVariation = Variations.GapSm;

        var copyCodes = new KitButton(ButtonKind.Ghost, () => L.Auth.Enrol.CopyCodes) { Name = "CopyCodes" };
        // Joins the codes one per line. It passes null when there are none, so Copy shows no
        // alert.
        copyCodes.Pressed += () => Copy(Security.RecoveryCodes.Value is { } codes ? string.Join('\n', codes) : null);
        row.AddChild(copyCodes);

        DoneButton = new KitButton(ButtonKind.Secondary, () => L.Auth.Enrol.Done) { Name = "Done" };
        DoneButton.Pressed += () =>
        {
            // Clears the alert before FinishTwoFactor and the toast, so an earlier message such as
            // "Copied" does not stay on screen.
            ShowAlert(AlertKind.Info, null);
            Security.FinishTwoFactor();
            Toast(L.Panels.Settings.Account.TwoFactor.TurnedOn);
        };
        row.AddChild(DoneButton);
        _codes.AddChild(row);

        _off = Section("Off");
        _off.AddChild(Line(() => L.Panels.Settings.Account.TwoFactor.OffIntro));
        TurnOffButton = new KitButton(ButtonKind.Danger, () => L.Panels.Settings.Account.TwoFactor.TurnOff);
        OffForm = new KitForm(TurnOffButton, DisableAsync);
        OffCode = new KitTextInput { Name = "Code" };
        Field(_off, OffForm, () => L.Panels.Settings.Account.Code, OffCode, EntryRules.RecoveryCode, () => L.Panels.Settings.Account.CodeHint);
        Buttons(_off, TurnOffButton, "Buttons");
    }

    protected override void Sync()
    {
        bool on = Security.TwoFactorOn.Value;
        bool staff = Security.IsStaff.Value;
        bool showing = Security.Form.Value == AccountForm.TwoFactor;

        var enrolling = Security.Enrolment.Value;
        var codes = Security.RecoveryCodes.Value;

        // Steps are chosen in priority order: closed, then codes, then on, then enrolling, then
        // password. For example, with showing, on = true and codes present, the result is 2. The
        // recovery codes therefore stay up after two-factor turns on, until they are cleared.
        int step = !showing ? -1 : codes is not null ? 2 : on ? 3 : enrolling is not null ? 1 : 0;

        Refresh(_status, StatusText);

        // A staff account with two-factor on gets the note in place of the Open button.
        _staff.Visible = on && staff;
        OpenButton.Visible = !showing && !(on && staff);
        OpenButton.Label = OpenText;

        _password.Visible = step == 0;
        _scan.Visible = step == 1;
        _codes.Visible = step == 2;
        _off.Visible = step == 3;

        Qr.Show(enrolling?.OtpauthUri);
        _shownKey = enrolling is null ? "" : Grouped(enrolling.Secret);
        Refresh(Key, () => UiText.Verbatim(_shownKey));
        Refresh(Codes, CodesText);

        // Inputs are cleared and focus is moved only when the step changes. Doing this on every
        // Sync would wipe what the user is typing.
        if (step != _step)
        {
            // The note explaining why two-factor is needed appears only on entering the password
            // step, and only when something led the user here.
            if (step == 0 && Security.LedToTwoFactor.Value) { ShowAlert(AlertKind.Info, L.Panels.Settings.Account.NeedsTwoFactor); }

            Password.Text = "";
            Code.Clear();
            OffCode.Text = "";

            switch (step)
            {
                case 0: FocusLater(PasswordForm); break;
                case 1: FocusLater(CodeForm); break;
                // The codes step has no form to focus, so focus goes to Done. This is deferred
                // like the FocusLater calls, because the section has only just become visible.
                case 2: Callable.From(() => DoneButton.GrabFocus()).CallDeferred(); break;
                case 3: FocusLater(OffForm); break;
            }
        }

        // This is stored after the comparison so the next Sync can detect a change. Closing the
        // form sets it back to -1, so reopening it clears the inputs and sets focus again.
        _step = step;
    }

    private UiText StatusText() => Security.TwoFactorOn.Value ? L.Panels.Settings.Account.TwoFactor.On : L.Panels.Settings.Account.TwoFactor.Off;

    private UiText OpenText() => Security.TwoFactorOn.Value ? L.Panels.Settings.Account.TwoFactor.TurnOff : L.Panels.Settings.Account.TwoFactor.TurnOn;

    private UiText CodesText() => UiText.Verbatim(string.Join('\n', Security.RecoveryCodes.Value ?? []));

    private static Label Line(Func<UiText> text) => KitText.Make(TextStyle.Body, text);

    /// <summary>
    /// Splits the secret into groups of four from the left. "ABCDEFGHIJ" becomes "ABCD EFGH IJ": i
    /// = 8 takes Math.Min(4, 2) = 2 characters. An empty key gives an empty string.
    /// </summary>
    private static string Grouped(string key)
    {
        var groups = new List<string>();

        for (int i = 0; i < key.Length; i += 4) { groups.Add(key.Substring(i, Math.Min(4, key.Length - i))); }

        return string.Join(' ', groups);
    }

    private void Copy(string? text)
    {
        // Null or empty text returns without touching the clipboard or showing an alert.
        if (string.IsNullOrEmpty(text)) { return; }

        DisplayServer.ClipboardSet(text);
        ShowAlert(AlertKind.Success, L.Auth.Enrol.Copied);
    }

    private async Task BeginAsync()
    {
        var error = await Security.BeginTwoFactorAsync(Password.Value);
        // The await can outlast this node. The check stops any later access to controls that have
        // been freed.
        if (!GodotObject.IsInstanceValid(this)) { return; }

        // This is called with null on success as well as with an error. After a failure, the
        // password is focused and selected so it can be retyped at once.
        ShowError(error);
        if (error is not null)
        {
            Password.Field.GrabFocus();
            Password.Field.SelectAll();
        }
    }

    private async Task ConfirmAsync()
    {
        var error = await Security.ConfirmTwoFactorAsync(Code.Code);
        if (!GodotObject.IsInstanceValid(this)) { return; }

        ShowError(error);
        // After a failed confirm the code stays in the field, selected, so typing replaces it.
        if (error is not null) { Code.SelectAll(); }
    }

    private async Task DisableAsync()
    {
        var error = await Security.DisableTwoFactorAsync(OffCode.Text);
        if (!GodotObject.IsInstanceValid(this)) { return; }

        // On success only the alert and a toast are handled here. The switch to another step is
        // left to Sync, once Security's values change.
        if (error is null)
        {
            ShowAlert(AlertKind.Info, null);
            Toast(L.Panels.Settings.Account.TwoFactor.TurnedOff);
            return;
        }

        ShowError(error);
        // A rejected off code is cleared, not selected, and the field is focused again for a fresh
        // entry.
        OffCode.Text = "";
        OffCode.GrabFocus();
    }
}
