/*
 * Builds and runs the account-deletion part of the settings page. Compose creates two sections
 * once: a pending section with a countdown message and Cancel, and a form section listing what
 * deletion removes above password, code and confirmation-word fields. Sync reads the shared
 * deletion and security state to decide which of the pending section, the opener button and the
 * form is visible, and clears the form only when it newly opens. Gate keeps the delete button
 * disabled until all three inputs pass. SendAsync and CancelAsync call the deletion service and
 * report its result.
 */
using System;
using System.Threading.Tasks;
using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings.Account;

/// <summary>
/// Danger zone: request deletion (password + 2FA + type word), then the pending
/// countdown with Cancel — the same place Cancel exists.
/// </summary>
public partial class DeletionBlock : AccountBlock
{
    /// <summary>
    /// All deletion state lives on the shared host service, so Sync re-reads it each time instead
    /// of caching it here.
    /// </summary>
    private AccountDeletion Deletion => Shell.Host.AccountDeletion;

    private VBoxContainer? _box;
    /// <summary>The pending state: stays after the page is re-entered.</summary>
    private VBoxContainer? _pending;
    /// <summary>
    /// Whether the form was open at the previous Sync, so the reset in Sync fires only on the
    /// closed-to-open change.
    /// </summary>
    private bool _open;
    public KitButton OpenButton { get; private set; } = null!;
    public KitForm Form { get; private set; } = null!;
    public KitPasswordInput Password { get; private set; } = null!;
    public KitTextInput Code { get; private set; } = null!;
    public KitTextInput Word { get; private set; } = null!;
    public KitButton DeleteButton { get; private set; } = null!;
    public Label PendingText { get; private set; } = null!;
    public KitButton CancelButton { get; private set; } = null!;
    /// <summary>
    /// These read the sections directly, so they are usable only after Compose has run.
    /// </summary>
    public bool FormShown => _box!.Visible;
    public bool PendingShown => _pending!.Visible;

    protected override void Compose()
    {
        _pending = Section("Pending");

        PendingText = KitText.Make(TextStyle.Body, PendingMessage);
        PendingText.Name = "Text";
        _pending.AddChild(PendingText);

        CancelButton = new KitButton(ButtonKind.Primary, () => L.Panels.Settings.Account.Deletion.Cancel, Icon.Undo)
        {
            Name = "Cancel",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // The returned task is discarded; CancelAsync checks the node is still alive and reports
        // its own result.
        CancelButton.Pressed += () => _ = CancelAsync();
        _pending.AddChild(CancelButton);
        AlertHere();

        OpenButton = Opener(() => L.Panels.Settings.Account.Deletion.Open, Deletion.Open);

        _box = Section("Form");

        var what = KitText.Make(TextStyle.Body, () => L.Panels.Settings.Account.Deletion.What);
        what.Name = "What";
        _box.AddChild(what);

        // No inputs, so not a KitForm: rows at the start instead of the input rail.
        var items = new VBoxContainer
        {
            Name = "Items",
            MouseFilter = Control.MouseFilterEnum.Pass,
            ThemeTypeVariation = Variations.GapXs,
        };
        foreach (var (name, line) in new (string, Func<UiText>)[]
        {
            ("Company", () => L.Panels.Settings.Account.Deletion.WhatCompany),
            ("Bases", () => L.Panels.Settings.Account.Deletion.WhatBases),
            ("Orders", () => L.Panels.Settings.Account.Deletion.WhatOrders),
            ("Contracts", () => L.Panels.Settings.Account.Deletion.WhatContracts),
            ("Premium", () => L.Panels.Settings.Account.Deletion.WhatPremium),
            ("Data", () => L.Panels.Settings.Account.Deletion.WhatData),
        })
        {
            var row = KitText.Make(TextStyle.Body, line);
            row.Name = name;
            items.AddChild(row);
        }

        _box.AddChild(items);

        DeleteButton = new KitButton(ButtonKind.Danger, () => L.Panels.Settings.Account.Deletion.Confirm, Icon.Trash)
        {
            DisabledReason = () => L.Panels.Settings.Account.Deletion.ConfirmOff,
        };
        // The form ties DeleteButton to SendAsync, and the fields below are registered with it.
        Form = new KitForm(DeleteButton, SendAsync);
        Password = new KitPasswordInput { Name = "Password" };
        Field(_box, Form, () => L.Panels.Settings.Account.Deletion.Password, Password, EntryRules.SignInPassword);
        Code = new KitTextInput { Name = "Code" };
        Field(_box, Form, () => L.Panels.Settings.Account.Code, Code, EntryRules.RecoveryCode, () => L.Panels.Settings.Account.CodeHint);
        Word = new KitTextInput { Name = "Word" };
        // Label and validator call WordText on each use, so they follow the current text; the
        // validator returns null when the typed word confirms.
        Field(
            _box,
            Form,
            () => L.Panels.Settings.Account.Deletion.WordLabel(WordText()),
            Word,
            value => AccountDeletion.Confirms(value, WordText())
                ? null
                : L.Panels.Settings.Account.Deletion.WordInvalid(WordText()));
        // Any change may make it sendable.
        Password.Changed += Gate;
        Code.Changed += Gate;
        Word.Changed += Gate;

        Buttons(_box, DeleteButton);

        // With every input still empty this leaves the delete button disabled from the start.
        Gate();
    }

    protected override void Sync()
    {
        // A pending request shows only its countdown and Cancel; staff, who are not offered
        // deletion, see neither the entry point nor the form.
        bool pending = Deletion.EffectiveAt.Value is not null;
        // For example, no effective date, deletion offered and the security form set to Deletion
        // gives pending false and open true.
        bool open = !pending && Deletion.Offered.Value && Security.Form.Value is AccountForm.Deletion;

        _pending!.Visible = pending;
        Refresh(PendingText, PendingMessage);
        CancelButton.Loading = Deletion.Cancelling.Value;
        // The opener shows only when neither the pending section nor the form does, and deletion
        // is offered.
        OpenButton.Visible = !pending && !open && Deletion.Offered.Value;
        _box!.Visible = open;

        // Only on the change from closed to open, so text being typed survives other Sync calls.
        if (open && !_open)
        {
            // The chained assignment empties all three inputs.
            Password.Text = Code.Text = Word.Text = "";
            Gate();
            FocusLater(Form);
        }

        _open = open;
    }

    /// <summary>When the pending task runs — authored time.</summary>
    private UiText PendingMessage()
    {
        var effective = Deletion.EffectiveAt.Value;

        // With no date this returns an empty default text, which only occurs while the pending
        // section is hidden.
        return effective is { } at ? L.Panels.Settings.Account.Deletion.Pending(at) : default(UiText);
    }

    private string WordText() => Shell.Text(L.Panels.Settings.Account.Deletion.Word);

    public override void _Process(double delta)
    {
        // Re-checking each frame while the form shows lets the button follow changes that raise no
        // Changed event.
        if (_box!.Visible)
        {
            Gate();
        }
    }

    private void Gate()
    {
        // For example, password "x", code "  " and any word gives off true, because a code of only
        // whitespace counts as empty.
        var off = Password.Value.Length == 0
            || string.IsNullOrWhiteSpace(Code.Text)
            || !AccountDeletion.Confirms(Word.Text, WordText());

        // Writing only on a difference keeps the per-frame call from resetting the button every
        // frame.
        if (DeleteButton.Off != off)
        {
            DeleteButton.Off = off;
        }
    }

    private async Task SendAsync()
    {
        var error = await Deletion.RequestAsync(Password.Value, Code.Text);
        // The node may have been freed during the await, and then no control here may be touched.
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        if (error is null)
        {
            // The countdown is the confirmation; there is no screen change.
            ShowAlert(AlertKind.Info, null);
            Toast(L.Panels.Settings.Account.Deletion.Requested);

            return;
        }

        // This code is shown as an info alert rather than an error, and the inputs are left as
        // they are.
        if (error.Code == "TOTP_ENROLMENT_REQUIRED")
        {
            ShowAlert(AlertKind.Info, null);

            return;
        }

        ShowError(error);

        // Wrong credentials select the whole password, so typing replaces it.
        if (error.Code == "AUTH_INVALID_CREDENTIALS")
        {
            Password.Field.GrabFocus();
            Password.Field.SelectAll();
        }
        else if (error.Code is "TOTP_CODE_INVALID" or "STEP_UP_REQUIRED")
        {
            // A rejected or missing code is cleared and re-gated, which disables the button until
            // a new code is typed.
            Code.Text = "";
            Gate();
            Code.GrabFocus();
        }
    }

    private async Task CancelAsync()
    {
        var error = await Deletion.CancelAsync();
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        ShowError(error);
        // A toast appears only on success.
        if (error is null)
        {
            Toast(L.Panels.Settings.Account.Deletion.Cancelled);
        }
    }
}
