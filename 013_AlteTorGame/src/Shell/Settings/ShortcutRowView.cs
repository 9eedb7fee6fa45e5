/*
 * Shows one shortcut slot's current keys in a settings row and lets the user rebind or restore
 * them. Pressing Change turns on recording: _Input swallows key events and passes each fresh
 * non-modifier press to Record, which has the shell's shortcut set check the chord. A refusal is
 * explained under the row and recording continues. A conflict stops recording and opens a
 * Swap/Cancel choice whose binding waits in _pending, and an accepted chord is saved through
 * Apply. Restore uses the same conflict path, and Refresh rebuilds the key caps from the shortcut
 * set whenever the host raises ShortcutsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Input;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using L = AlteTor.Localization.L;

namespace AlteTor.Game.Shell.Settings;

/// <summary>Ряд таблицы сочетаний клавиш в настройках: действие, клавиши, «Сменить», «Восстановить», запись клавиш и конфликт.</summary>
public partial class ShortcutRowView : VBoxContainer
{
    /// <summary>
    /// Supplies the shortcut set, text localization, host settings and the shell-wide RecordingKeys
    /// flag.
    /// </summary>
    private readonly ShellContext _shell;
    private readonly ShortcutRow _row;
    private readonly HBoxContainer _caps;
    private readonly KitKbd _recording;
    private readonly Label _message;
    private readonly HBoxContainer _choice;
    /// <summary>
    /// Produces the bindings to save if the user confirms Swap; null whenever no choice is open.
    /// </summary>
    private Func<ShortcutBindings>? _pending;
    /// <summary>
    /// Message source kept as a function so Refresh can recompute the text; null means no message
    /// is shown.
    /// </summary>
    private Func<string>? _messageText;

    public ShortcutRowView(ShellContext shell, ShortcutRow row)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(row);
        _shell = shell;
        _row = row;
        Name = $"{row.Slot.Action}{row.Slot.Context}";
        MouseFilter = MouseFilterEnum.Pass;
        ThemeTypeVariation = Variations.GapXs;

        var line = new HFlowContainer
        {
            Name = "Line",
            MouseFilter = MouseFilterEnum.Pass,
            Alignment = FlowContainer.AlignmentMode.End,
            ThemeTypeVariation = Variations.FlowGapSm,
        };
        var name = KitText.Make(TextStyle.Body, () => row.Name, true);
        name.Name = "Action";
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        name.CustomMinimumSize = new Vector2(96f, 0);
        name.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        line.AddChild(name);
        _caps = new HBoxContainer { Name = "Keys", MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter, ThemeTypeVariation = Variations.GapXs };
        line.AddChild(_caps);
        // Placeholder cap shown in place of _caps while keys are being recorded.
        _recording = new KitKbd(() => UiText.Verbatim("…")) { Name = "Recording", Visible = false, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        line.AddChild(_recording);
        Change = new KitButton(ButtonKind.Primary, () => L.Panels.Settings.Controls.Change, null)
        {
            Name = "Change",
            Small = true,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Hint = () => L.Panels.Settings.Controls.ChangeHint(_shell.Text(_row.Name)),
        };
        Change.Pressed += StartRecording;
        line.AddChild(Change);
        Default = new KitButton(ButtonKind.Ghost, () => L.Panels.Settings.Controls.RestoreOne, Icon.Undo)
        {
            Name = "Default",
            Small = true,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Hint = () => DefaultHint(),
        };
        Default.Pressed += RestoreDefault;
        line.AddChild(Default);
        AddChild(line);

        // With no message function the label gets a default UiText.
        _message = KitText.Make(TextStyle.Body, () => _messageText == null ? default : UiText.Verbatim(_messageText()), true);
        _message.Name = "Message";
        _message.ThemeTypeVariation = Variations.TextHint;
        _message.Visible = false;
        AddChild(_message);

        _choice = new HBoxContainer { Name = "Choice", ThemeTypeVariation = Variations.GapSm, MouseFilter = MouseFilterEnum.Pass, Visible = false };
        Swap = new KitButton(ButtonKind.Secondary, () => L.Panels.Settings.Controls.Swap, null) { Name = "Swap", Small = true };
        Swap.Pressed += ConfirmSwap;
        _choice.AddChild(Swap);
        Cancel = new KitButton(ButtonKind.Ghost, () => L.Panels.Settings.Controls.Cancel, null) { Name = "Cancel", Small = true };
        Cancel.Pressed += Dismiss;
        _choice.AddChild(Cancel);
        AddChild(_choice);

        // Fills the caps once before subscribing, so the row shows its keys without waiting for a
        // change event.
        Refresh();
        NodeBindings.Bind(this, () => shell.Host.ShortcutsChanged += Refresh, () => shell.Host.ShortcutsChanged -= Refresh);
    }

    /// <summary>«Сменить»: записать новое сочетание.</summary>
    public KitButton Change { get; }
    /// <summary>«Восстановить»: вернуть сочетание по умолчанию.</summary>
    public KitButton Default { get; }
    /// <summary>«Поменять местами»: отдать сочетание этому ряду.</summary>
    public KitButton Swap { get; }
    /// <summary>«Отмена»: оставить как было.</summary>
    public KitButton Cancel { get; }
    /// <summary>Сейчас записываем клавиши.</summary>
    public bool Recording { get; private set; }
    /// <summary>Подписи показанных клавиш.</summary>
    public string[] Keys => _caps.GetChildren(false).OfType<KitKbd>().Select(cap => cap.Shown).ToArray();
    /// <summary>Что сейчас написано о ряду.</summary>
    public string Message => _message.Visible ? _message.Text : "";

    /// <summary>
    /// Recording is false at construction, so input processing normally starts off.
    /// </summary>
    public override void _Ready()
        => SetProcessInput(Recording);

    public override void _Input(InputEvent @event)
    {
        if (!Recording)
        {
            return;
        }
        if (@event is InputEventKey key)
        {
            // Every key event, including releases and echoes, is marked handled while recording so
            // it reaches no other shortcut or control; only fresh presses are recorded.
            GetViewport().SetInputAsHandled();
            if (key.Pressed && !key.Echo)
            {
                Record(key);
            }
            return;
        }
        // Only left, right or middle clicks cancel, so other mouse buttons such as the wheel leave
        // recording on.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle })
        {
            StopRecording();
            Dismiss();
        }
    }

    public override void _Notification(int what)
    {
        // Clears the shell's RecordingKeys flag if the row leaves the tree mid-recording, so the
        // flag is not left set.
        if (what == NotificationExitTree)
        {
            StopRecording();
        }
    }

    /// <summary>Начать записывать клавиши.</summary>
    private void StartRecording()
    {
        // Closes any open conflict choice and old message before recording starts.
        Dismiss();
        Recording = true;
        _shell.RecordingKeys = true;
        _caps.Visible = false;
        _recording.Visible = true;
        Say(() => L.Panels.Settings.Controls.Recording);
        SetProcessInput(true);
    }

    /// <summary>Перестать.</summary>
    private void StopRecording()
    {
        // Returns early if not recording, so the several callers, tree exit included, can call it
        // freely.
        if (!Recording)
        {
            return;
        }
        Recording = false;
        _shell.RecordingKeys = false;
        _caps.Visible = true;
        _recording.Visible = false;
        SetProcessInput(false);
    }

    /// <summary>Разобрать нажатое сочетание: связать, отказать или спросить о конфликте.</summary>
    private void Record(InputEventKey key)
    {
        // Escape is tested before Check, so it cancels recording and can never be bound from this
        // row.
        if (key.Keycode == Key.Escape)
        {
            StopRecording();
            Dismiss();
            return;
        }
        // A bare modifier press is ignored; recording waits for the key it modifies.
        if (ShellInput.IsModifier(key))
        {
            return;
        }
        var chord = ShellInput.ChordOf(key);
        var shortcuts = _shell.Shortcuts;
        var check = shortcuts.Check(_row.Slot.Action, _row.Slot.Context, chord);
        // Label computed once and captured by the message lambdas below.
        var keys = chord.Label(shortcuts.Mac);
        switch (check.Verdict)
        {
            // Reserved and NeedsModifier only explain the refusal. Recording stays on so
            // another key can be tried.
            case ShortcutVerdict.Reserved:
                Say(() => L.Panels.Settings.Controls.Reserved(keys));
                return;
            case ShortcutVerdict.NeedsModifier:
                Say(() => shortcuts.Mac ? L.Panels.Settings.Controls.NeedsModifierMac(keys) : L.Panels.Settings.Controls.NeedsModifier(keys));
                return;
            // Same and Fixed stop recording and clear the message without changing settings.
            case ShortcutVerdict.Same:
            case ShortcutVerdict.Fixed:
                StopRecording();
                Dismiss();
                return;
            case ShortcutVerdict.Conflict:
                StopRecording();
                // The lambda calls Bind only if Swap is confirmed, on the shortcut set current at
                // that moment.
                Ask([check.Holder], () => _shell.Shortcuts.Bind(_row.Slot.Action, _row.Slot.Context, chord));
                return;
        }
        // Any verdict not handled above binds the chord directly.
        StopRecording();
        Dismiss();
        Apply(shortcuts.Bind(_row.Slot.Action, _row.Slot.Context, chord));
    }

    /// <summary>«Восстановить»: сначала проверить, не заняты ли клавиши по умолчанию.</summary>
    private void RestoreDefault()
    {
        Dismiss();
        // Lists shortcuts already holding this slot's default keys; with none, restoring needs no
        // question.
        var conflicts = _shell.Shortcuts.RestoreConflicts(_row.Slot.Action, _row.Slot.Context);
        if (conflicts.Count == 0)
        {
            Apply(_shell.Shortcuts.Restore(_row.Slot.Action, _row.Slot.Context));
            return;
        }
        Ask(conflicts, () => _shell.Shortcuts.Restore(_row.Slot.Action, _row.Slot.Context));
    }

    /// <summary>Назвать, кто держит сочетание, и спросить, поменять ли их местами.</summary>
    private void Ask(IReadOnlyList<AlteTor.App.Shell.Shortcut> holders, Func<ShortcutBindings> bindings)
    {
        bool mac = _shell.Shortcuts.Mac;
        // Groups holders by action so each conflicting row is named once, with its distinct key
        // labels joined by " · " and the slot's context taken from the group's first holder; two
        // holders of one action with labels "K1" and "K2" give one entry whose Keys is "K1 · K2".
        var others = holders.GroupBy(holder => holder.Action)
            .Select(group => (Row: ShortcutCatalog.Of(new ShortcutSlot(group.Key, group.First().Context)),
                              Keys: string.Join(" · ", group.Select(holder => holder.Chord.Label(mac)).Distinct(StringComparer.Ordinal))))
            .ToList();
        // Builds one localized sentence per conflicting row and joins them with spaces.
        string Who(Func<string, string, Msg> sentence)
            => string.Join(" ", others.Select(other => _shell.Text(sentence(other.Keys, _shell.Text(other.Row.Name)))));
        Say(() => Who(L.Panels.Settings.Controls.Conflict));
        // The Swap hint ignores the keys and names only the rows.
        Swap.Hint = () => UiText.Verbatim(Who((_, name) => L.Panels.Settings.Controls.SwapHint(name)));
        _pending = bindings;
        _choice.Visible = true;
        // Deferred so focus moves after the current event handling has finished.
        Swap.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>Согласиться: применить отложенные привязки.</summary>
    private void ConfirmSwap()
    {
        // Captured first because Dismiss sets _pending to null.
        var pending = _pending;
        Dismiss();
        if (pending != null)
        {
            Apply(pending());
        }
        // Focus returns to Change even when Dismiss skipped it because the row was outside the
        // tree.
        Change.GrabFocus();
    }

    /// <summary>Показать сообщение под рядом.</summary>
    private void Say(Func<Msg> text)
    {
        // Wraps the Msg so it is localized again on every evaluation, including from Refresh.
        Say(() => _shell.Text(text()));
    }

    /// <summary>Показать готовый текст под рядом.</summary>
    private void Say(Func<string> text)
    {
        _messageText = text;
        _message.Text = text();
        _message.Visible = true;
    }

    /// <summary>Убрать пояснение и ожидание согласия.</summary>
    private void Dismiss()
    {
        // Remembered before clearing, so focus goes back to Change only when a choice was actually
        // open.
        bool choice = _choice.Visible;
        _pending = null;
        _messageText = null;
        _message.Visible = false;
        _choice.Visible = false;
        // GrabFocus is called only while the row is inside the tree.
        if (choice && IsInsideTree())
        {
            Change.GrabFocus();
        }
    }

    /// <summary>Сохранить привязки в настройках.</summary>
    private void Apply(ShortcutBindings bindings)
        => _shell.Host.ChangeSettings(_shell.Host.Settings with { Bindings = bindings });

    /// <summary>Подсказка «Восстановить»: назвать клавиши по умолчанию.</summary>
    private UiText DefaultHint()
    {
        // Distinct labels of the default chords; an empty result gives the hint for a slot that
        // has no default keys.
        string keys = string.Join(" · ", _shell.Shortcuts.DefaultKeys(_row.Slot.Action, _row.Slot.Context)
            .Select(chord => chord.Label(_shell.Shortcuts.Mac)).Distinct(StringComparer.Ordinal));
        return keys.Length == 0 ? L.Panels.Settings.Controls.RestoreOneUnbound : L.Panels.Settings.Controls.RestoreOneHint(keys);
    }

    /// <summary>Показать текущие клавиши ряда.</summary>
    private void Refresh()
    {
        // Each cap is detached before QueueFree so Keys and the layout never see stale caps before
        // they are freed.
        foreach (var child in _caps.GetChildren(false))
        {
            _caps.RemoveChild(child);
            child.QueueFree();
        }
        var labels = _shell.Shortcuts.Labels(_row.Slot.Action, _row.Slot.Context);
        if (labels.Count == 0)
        {
            // With no labels a single Unbound cap is shown and the loop below adds nothing.
            _caps.AddChild(new KitKbd(() => L.Panels.Shortcuts.Unbound) { Name = "Unbound" });
        }
        foreach (string label in labels)
        {
            _caps.AddChild(new KitKbd(() => UiText.Verbatim(label)));
        }
        // Restore is hidden while the slot already matches its defaults.
        Default.Visible = !_shell.Shortcuts.IsDefault(_row.Slot.Action, _row.Slot.Context);
        // A message on show may name keys that just changed, so its text is recomputed.
        if (_messageText != null)
        {
            _message.Text = _messageText();
        }
    }
}
