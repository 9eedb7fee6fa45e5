/*
 * Builds and runs the email-change part of the account settings. Compose creates a waiting label,
 * an open button, a request section (new address plus a code) and a confirm section (a six-digit
 * emailed code plus a resend link). Sync reads Security's form, awaiting-code flag and pending
 * address to decide which parts are visible. RequestAsync and ConfirmAsync submit through Security
 * and turn the returned error into alerts, cleared fields and focus.
 */
using System.Threading.Tasks;
using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings.Account;

/// <summary>
/// The email address — a change is requested with the new address and a code, then confirmed with a code sent by email.
/// </summary>
public partial class EmailBlock : AccountBlock
{
    private VBoxContainer _request = null!;
    private VBoxContainer _confirm = null!;
    /// <summary>
    /// These two fields hold the open and awaiting values from the previous Sync, so inputs are
    /// reset only when one of them changes.
    /// </summary>
    private bool _open;
    private bool _awaiting;
    private bool _addressShown;

    public KitButton OpenButton { get; private set; } = null!;
    public Label Waiting { get; private set; } = null!;
    public KitForm RequestForm { get; private set; } = null!;
    public KitTextInput NewEmail { get; private set; } = null!;
    public KitTextInput Code { get; private set; } = null!;
    public KitButton SendButton { get; private set; } = null!;
    public KitForm ConfirmForm { get; private set; } = null!;
    public KitCodeInput EmailCode { get; private set; } = null!;
    public KitButton ConfirmButton { get; private set; } = null!;
    public KitLink AnotherLink { get; private set; } = null!;

    public bool RequestShown => _request.Visible;
    public bool ConfirmShown => _confirm.Visible;

    /// <summary>Revealing the pending address.</summary>
    public bool AddressShown
    {
        get => _addressShown;
        set
        {
            _addressShown = value;
            // Waiting stays null until Compose runs, so a value set before then is only stored and
            // appears at the next Refresh.
            if (Waiting is not null) Refresh(Waiting, WaitingText);
        }
    }

    protected override void Compose()
    {
        Waiting = KitText.Make(TextStyle.Body, WaitingText, true);
        Waiting.Name = "Waiting";
        AddChild(Waiting);

        OpenButton = Opener(() => L.Panels.Settings.Account.ChangeEmail.Open, () => Security.OpenValueAction(AccountForm.Email));

        _request = Section("Request");
        SendButton = new KitButton(ButtonKind.Primary, () => L.Panels.Settings.Account.ChangeEmail.Send);
        RequestForm = new KitForm(SendButton, RequestAsync);
        NewEmail = new KitTextInput
        {
            Name = "NewEmail",
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress,
        };
        Field(_request, RequestForm, () => L.Panels.Settings.Account.ChangeEmail.New, NewEmail, EntryRules.Email);
        Code = new KitTextInput { Name = "Code" };
        Field(_request, RequestForm, () => L.Panels.Settings.Account.Code, Code, EntryRules.RecoveryCode, () => L.Panels.Settings.Account.CodeHint);
        Buttons(_request, SendButton);

        _confirm = Section("Confirm");
        ConfirmButton = new KitButton(ButtonKind.Primary, () => L.Panels.Settings.Account.ChangeEmail.Confirm);
        ConfirmForm = new KitForm(ConfirmButton, ConfirmAsync);
        EmailCode = new KitCodeInput(6) { Name = "EmailCode" };
        // Entering the last of the six digits submits the form without a button press; the
        // returned task is discarded.
        EmailCode.Completed += code => _ = ConfirmForm.SubmitAsync();
        Field(_confirm, ConfirmForm, () => L.Panels.Settings.Account.ChangeEmail.Code, EmailCode, EntryRules.Code);
        Buttons(_confirm, ConfirmButton);

        AnotherLink = new KitLink(() => L.Panels.Settings.Account.ChangeEmail.Another, null, () =>
        {
            ShowAlert(AlertKind.Info, null);
            Security.AskEmailAgain();
        })
        {
            Name = "Another",
            SizeFlagsHorizontal = 0,
        };
        _confirm.AddChild(AnotherLink);
    }

    protected override void Sync()
    {
        bool open = Security.Form.Value == AccountForm.Email;
        bool awaiting = Security.AwaitingEmailCode.Value;

        Waiting.Visible = Security.PendingEmail.Value is not null;
        Refresh(Waiting, WaitingText);
        OpenButton.Visible = !open;
        _request.Visible = open && !awaiting;
        _confirm.Visible = open && awaiting;

        if (open)
        {
            // For example, if the form opens from closed, _open is false, so the request inputs
            // are cleared and focused. When the awaiting flag later turns true, awaiting differs
            // from _awaiting, so everything clears again and the confirm form gets focus. Text
            // typed while nothing changes is kept.
            if (!_open || awaiting != _awaiting)
            {
                NewEmail.Text = "";
                Code.Text = "";
                EmailCode.Clear();
                FocusLater(awaiting ? ConfirmForm : RequestForm);
            }
        }

        // This is stored even while the form is closed, so reopening it always counts as a change
        // and resets the inputs.
        _open = open;
        _awaiting = awaiting;
    }

    private UiText WaitingText()
    {
        // Without a pending address the text is built from an empty string; Sync hides the label
        // in that case anyway.
        string address = Security.PendingEmail.Value ?? "";
        return L.Panels.Settings.Account.ChangeEmail.Waiting(_addressShown ? address : PrivateEmail.Hidden(address));
    }

    private async Task RequestAsync()
    {
        var err = await Security.RequestEmailChangeAsync(NewEmail.Text, Code.Text).ConfigureAwait(true);
        // The node may have been freed while the request was in flight, so nothing else runs after
        // that.
        if (!GodotObject.IsInstanceValid(this)) return;
        if (err is null)
        {
            ShowAlert(AlertKind.Success, L.Panels.Settings.Account.ChangeEmail.Sent);
            return;
        }

        // This error code gets an info alert with no message instead of the error text and leaves
        // the fields as they are.
        if (err.Code == "TOTP_ENROLMENT_REQUIRED")
        {
            ShowAlert(AlertKind.Info, null);
            return;
        }

        ShowError(err);
        // A rejected code clears and focuses the code field; any other error is treated as a
        // problem with the address, which is selected so it can be retyped.
        bool wrongKey = err.Code is "TOTP_CODE_INVALID" or "STEP_UP_REQUIRED";
        if (wrongKey)
        {
            Code.Text = "";
            Code.GrabFocus();
        }
        else
        {
            NewEmail.GrabFocus();
            NewEmail.SelectAll();
        }
    }

    private async Task ConfirmAsync()
    {
        var err = await Security.ConfirmEmailChangeAsync(EmailCode.Code).ConfigureAwait(true);
        if (!GodotObject.IsInstanceValid(this)) return;
        if (err is null)
        {
            ShowAlert(AlertKind.Info, null);
            Toast(L.Panels.Settings.Account.ChangeEmail.Changed);
            return;
        }
        ShowError(err);
        // Selecting the rejected digits lets the next typing replace them.
        EmailCode.SelectAll();
    }
}
