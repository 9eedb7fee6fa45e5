/*
 * Lets the user change their password from account settings, showing either an open button or a
 * form depending on whether the shared security state's form value is the password form. Compose
 * builds the button and the form, and Sync switches which one is visible. When the form changes
 * from closed to open, Sync clears all three inputs and queues focus. Submitting calls SaveAsync,
 * which sends the current password, new password and code to the security service. It then turns
 * the returned error code into a cleared alert, a toast or focus on the field to retry.
 */
using System.Threading.Tasks;

using Godot;

using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.Game.Kit;
using AlteTor.Localization;

using L = AlteTor.Localization.L;

namespace AlteTor.Game.Shell.Settings.Account;

/// <summary>Change password: current password, new password, and authenticator code if 2FA is enrolled.</summary>
public partial class PasswordBlock : AccountBlock
{

    /// <summary>
    /// Holds the fields and save button; its visibility is what FormShown reports.
    /// </summary>
    private VBoxContainer _box = null!; // Composed.

    /// <summary>
    /// Whether the form was open at the previous Sync, so inputs are cleared only on the
    /// closed-to-open edge and not on every sync while open.
    /// </summary>
    private bool _open;

    /// <summary>Opens the change password form.</summary>

    public KitButton OpenButton { get; private set; } = null!;

    /// <summary>Groups the current password, new password, authenticator code, and save for one submit.</summary>

    public KitForm Form { get; private set; } = null!;

    /// <summary>Current password input.</summary>

    public KitPasswordInput Current { get; private set; } = null!;

    /// <summary>New password input.</summary>

    public KitPasswordInput New { get; private set; } = null!;

    /// <summary>Authenticator code input when 2FA is enrolled.</summary>

    public KitTextInput Code { get; private set; } = null!;

    /// <summary>Save button.</summary>

    public KitButton SaveButton { get; private set; } = null!;

    /// <summary><c>true</c> while the change password form is open and the open button hidden.</summary>
    public bool FormShown => this._box.Visible;



    protected override void Compose()
    {
        // The opener only sets the shared form value; the form itself appears once Sync reads that
        // value.
        this.OpenButton = this.Opener(() => L.Panels.Settings.Account.Password.Open, () => this.Security.OpenValueAction(AccountForm.Password));

        this._box = this.Section("Form");
        this.SaveButton = new KitButton(ButtonKind.Primary, () => L.Panels.Settings.Account.Password.Save);
        // The save button and SaveAsync are handed to the form as its submit pair.
        this.Form = new KitForm(this.SaveButton, this.SaveAsync);
        this.Current = new KitPasswordInput { Name = "Current" };
        Field(this._box, this.Form, () => L.Panels.Settings.Account.Password.Current, this.Current, EntryRules.SignInPassword);
        this.New = new KitPasswordInput { Name = "New" };
        Field(this._box, this.Form, () => L.Panels.Settings.Account.Password.New, this.New, EntryRules.Password, () => EntryRules.PasswordHint);
        this.Code = new KitTextInput { Name = "Code" };
        Field(this._box, this.Form, () => L.Panels.Settings.Account.Code, this.Code, EntryRules.RecoveryCode, () => L.Panels.Settings.Account.CodeHint);
        this.Buttons(this._box, this.SaveButton);
    }



    protected override void Sync()
    {
        var open = this.Security.Form.Value is AccountForm.Password;

        this._box.Visible = open;
        this.OpenButton.Visible = !open;

        if (open && !this._open)
        {
            // Clearing on each opening keeps text from an earlier attempt from showing again.
            this.Current.Text = this.New.Text = this.Code.Text = "";
            this.FocusLater(this.Form);
        }

        this._open = open;
    }



    private async Task SaveAsync()
    {
        var outcome = await this.Security.ChangePasswordAsync(this.Current.Value, this.New.Value, this.Code.Text);

        // The block may have been freed while the request was pending, so nothing after the await
        // may touch it then.
        if (!GodotObject.IsInstanceValid(this)) return;

        // A null outcome means success: the alert is reset with no content and a toast confirms.
        if (outcome is null)
        {
            this.ShowAlert(AlertKind.Info, null);
            this.Toast(L.Panels.Settings.Account.Password.Saved);
            return;
        }

        // When authenticator enrolment is required, no error is shown here; only the alert is
        // reset.
        if (outcome.Code is "TOTP_ENROLMENT_REQUIRED")
        {
            this.ShowAlert(AlertKind.Info, null);
            return;
        }

        this.ShowError(outcome);

        // After the error is shown, focus goes to the field the code points at: wrong credentials
        // select the current password for retyping, while a bad or step-up code empties the code
        // input.
        switch (outcome.Code)
        {
            case "AUTH_INVALID_CREDENTIALS":
                this.Current.Field.GrabFocus();
                this.Current.Field.SelectAll();
                break;
            case "TOTP_CODE_INVALID" or "STEP_UP_REQUIRED":
                this.Code.Text = "";
                this.Code.GrabFocus();
                break;
        }
    }
}
