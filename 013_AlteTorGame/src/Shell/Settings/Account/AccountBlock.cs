using System;
using AlteTor.App.Theming;
using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings.Account;

/// <summary>One account flow as its own block: title, hint, alert slot,
/// the collapsed entry point, and the form beneath it. It owns its UI state
/// and re-renders from <see cref="Sync"/> whenever a signal it reads changes -
/// it keeps no reference to the panel above it.</summary>
public abstract partial class AccountBlock : VBoxContainer
{
    /// <summary>
    /// Set by Build, and moved by AlertHere, so it must be in place before ShowAlert is called.
    /// </summary>
    int _alertSlot = -1;
    Effect? _follow;

    /// <summary>Creates the controls.</summary>
    protected abstract void Compose();

    /// <summary>Re-renders from current state. Called on build and on every dependency change.</summary>
    protected abstract void Sync();

    /// <summary>Signals, toasts and language.</summary>
    protected ShellContext Shell { get; private set; } = null!;

    /// <summary>The screen every block threads its call through.</summary>
    protected AccountSecurity Security => Shell.Host.AccountSecurity;

    /// <summary>The notice above the form, <c>null</c> until there is one.</summary>
    public KitAlert? Alert { get; private set; }

    /// <summary>Constructs the block. <paramref name="name"/> is the <c>%</c> lookup key.</summary>
    public void Build(ShellContext shell, string name, Func<UiText> title, Func<UiText> hint)
    {
        ArgumentNullException.ThrowIfNull(shell);
        Shell = shell;
        Name = name;
        MouseFilter = MouseFilterEnum.Pass;
        ThemeTypeVariation = Variations.GapSm;

        Label head = KitText.Make(TextStyle.Title, title);
        head.Name = "Title";
        AddChild(head);

        Label note = KitText.Make(TextStyle.Caption, hint, wrap: true);
        note.Name = "Hint";
        note.ThemeTypeVariation = Variations.TextHint;
        AddChild(note);

        // Counted after Title and Hint but before Compose, so by default the alert lands directly
        // under the hint, at index 2.
        _alertSlot = GetChildCount();

        // Runs after the header rows, so everything it adds sits below the alert slot.
        Compose();

        // The effect exists only while bound. Clearing the field lets a later bind create a fresh
        // one without disposing it twice.
        NodeBindings.Bind(
            this,
            () => _follow = Shell.Host.Reactor.Effect(Sync),
            () => { _follow?.Dispose(); _follow = null; });
    }

    /// <summary>Marks the current row as the place where the alert appears.</summary>
    protected void AlertHere() => _alertSlot = GetChildCount();

    /// <summary>Shows an alert above the form, or hides it with <c>null</c>.</summary>
    public void ShowAlert(AlertKind kind, Msg? message)
    {
        if (Alert is not null)
        {
            // Removed first so the old alert stops counting as a child at once. QueueFree alone
            // would keep it until the frame ends, and the new alert would take the wrong index.
            RemoveChild(Alert);
            Alert.QueueFree();
            Alert = null;
        }

        // A null message only hides the alert. Any earlier alert is already gone at this point.
        if (message is not { } text)
        {
            return;
        }

        Alert = new KitAlert(kind, () => text) { Name = "Alert" };
        AddChild(Alert);
        // AddChild always appends, so the alert is moved back to the recorded slot.
        MoveChild(Alert, _alertSlot);
    }

    /// <summary>Shows an error, and hides the alert when there is none.</summary>
    protected void ShowError(AppError? error) =>
        ShowAlert(AlertKind.Error, error is null ? null : EntryMessages.Error(error));

    /// <summary>Pops a toast with <paramref name="message"/>.</summary>
    protected void Toast(Msg message) =>
        Shell.Toasts?.Show(Shell.Text(message), AlertKind.Success, null, null, null);

    /// <summary>Re-resolves <paramref name="text"/> into <paramref name="label"/>.</summary>
    protected void Refresh(Label label, Func<UiText> text) =>
        label.Text = text().Resolve(Shell.Localizer);

    /// <summary>Adds a named, hidden section. The block shows or hides it.</summary>
    protected VBoxContainer Section(string name)
    {
        // Hidden at first because Sync decides visibility.
        VBoxContainer section = new() { Name = name, MouseFilter = MouseFilterEnum.Pass, ThemeTypeVariation = Variations.GapSm, Visible = false };
        AddChild(section);
        return section;
    }

    /// <summary>Adds a single-line field bound to a form rule.</summary>
    protected static KitFormField Field(
        VBoxContainer box,
        KitForm form,
        Func<UiText> label,
        IKitField input,
        Func<string, Msg?> rule,
        Func<UiText>? hint = null)
    {
        KitFormField field = new(label, input, rule, hint);
        box.AddChild(field);
        form.Add(field);
        return field;
    }

    /// <summary>Adds the collapsed entry point that expands the section.</summary>
    protected KitButton Opener(Func<UiText> label, Action open)
    {
        KitButton button = new(ButtonKind.Secondary, label)
        {
            Name = "Open",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // Clears any stale notice before the section opens.
        button.Pressed += () => { ShowAlert(AlertKind.Info, null); open(); };
        AddChild(button);
        return button;
    }

    /// <summary>Adds the submit button and Cancel side by side.</summary>
    protected HBoxContainer Buttons(VBoxContainer box, KitButton submit, string name = "Buttons")
    {
        HBoxContainer row = new() { Name = name, MouseFilter = MouseFilterEnum.Pass, ThemeTypeVariation = Variations.GapSm };
        submit.Name = "Submit";
        row.AddChild(submit);

        KitButton cancel = new(ButtonKind.Secondary, () => L.Panels.Settings.Account.Cancel) { Name = "Cancel" };
        // Clears any notice before closing, so it does not linger on the collapsed block.
        cancel.Pressed += () => { ShowAlert(AlertKind.Info, null); Security.Close(); };
        row.AddChild(cancel);

        box.AddChild(row);
        return row;
    }

    /// <summary>Places the caret in the section's first field once it is visible.</summary>
    protected void FocusLater(KitForm form) =>
        Callable.From(() => { if (IsInsideTree()) form.FocusFirst(); }).CallDeferred();
}
