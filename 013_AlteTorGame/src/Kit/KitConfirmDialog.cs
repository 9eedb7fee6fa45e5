using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;

namespace AlteTor.Game.Kit;

/// <summary>
/// A yes/no question - delete this, drop this, sign out - presented through
/// <see cref="KitDialog"/>, so each caller only ever names its own action
/// rather than building a dialog's chrome.
/// </summary>
public static class KitConfirmDialog
{
    /// <summary>
    /// Asks, and returns the dialog, already opened on top of <paramref
    /// name="owner"/>. <paramref name="answered"/> is called with
    /// <c>true</c> when <paramref name="action"/> is chosen and
    /// <c>false</c> for Cancel or a dismissal.
    /// </summary>
    public static KitDialog Ask(Control owner, Func<UiText> title, Func<UiText> message,
        Func<UiText> action, DialogRole role, Action<bool> answered)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(answered);
        // A confirmation's action is its main one.
        if (role is not (DialogRole.Costly or DialogRole.Primary or DialogRole.Danger))
            throw new ArgumentOutOfRangeException(nameof(role),
                role, "A confirmation's action is its main one.");
        var cancel = new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel)
        {
            Name = "Cancel",
        };
        // Costly and Primary both give a primary button; only Danger changes its look.
        var confirm = new KitButton(
            role is DialogRole.Danger ? ButtonKind.Danger : ButtonKind.Primary, action)
        {
            Name = "Confirm",
        };
        var label = KitText.Make(TextStyle.Body, message, wrap: true);
        // A wrapping label asks for almost no width of its own; 280 keeps the message from
        // collapsing into a narrow column.
        label.CustomMinimumSize = new Vector2(280, 0);
        var dialog = new KitDialog(title, label,
            new[] { (cancel, DialogRole.Cancel), (confirm, role) });
        // Cancel and any dismissal both end up here as false.
        dialog.Cancelled += () => answered(false);
        confirm.Pressed += () =>
        {
            // Closed before answering, so a caller that reacts by opening something else finds
            // this dialog already gone.
            dialog.Close();
            answered(true);
        };
        dialog.Open(owner);
        return dialog;
    }
}
