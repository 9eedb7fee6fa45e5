using Godot;
using AlteTor.App.Feedback;
using AlteTor.Game.Kit;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Owns the feedback-form dialog's lifecycle so every caller asks
/// the same way: one dialog at a time.
/// </summary>
public sealed class FeedbackFormDialog(Control owner, ShellContext shell)
{
    private readonly Control owner = owner;

    private readonly ShellContext shell = shell;

    private KitDialog? dialog;

    /// <summary>The open dialog, or null.</summary>
    public KitDialog? Open => dialog is { IsOpen: true } ? dialog : null;

    /// <summary>
    /// The Feedback button's handler and the quick-action target.
    /// When one is already open, the form is told about the new origin
    /// instead of opening a second dialog.
    /// </summary>
    public void Show(FeedbackOrigin? origin = null)
    {
        var form = shell.Host.Feedback.Service.Form;
        // A closed dialog counts as absent, so closing one and pressing Feedback again builds a
        // fresh form.
        if (Open is { } open)
        {
            form.OpenWhileShownAsync(origin ?? FeedbackOrigin.None, shell.FeedbackScene);
            return;
        }
        form.OpenAsync(origin ?? FeedbackOrigin.None, shell.FeedbackScene);
        var body = new FeedbackFormView
        {
            CustomMinimumSize = new Vector2(
                (float)FeedbackAddresses.FormSize.Width,
                0),
        };
        var dialog = new KitDialog(
            () => L.Feedback.Form.Title, body,
            [], true);
        // Needs the dialog built first so the form can close its own dialog.
        body.Build(shell, dialog.Close);
        this.dialog = dialog;
        dialog.Open(owner);
        // Deferred so the reset runs after the dialog's first layout; the validity check skips it
        // if the dialog was freed before then.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(dialog)) dialog.Body.ScrollVertical = 0; 
        }).CallDeferred();
    }
    /// <summary>Closes the open dialog, if any.</summary>
    public void Close() => Open?.Close();
}
