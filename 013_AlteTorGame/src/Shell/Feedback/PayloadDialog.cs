/*
 * Builds and opens a modal dialog that shows the payload string unchanged in a read-only,
 * unwrapped monospace text box, with a caption giving the image count. The Copy button puts that
 * same string on the clipboard and reveals a hidden "Copied" caption. Close shuts the dialog. The
 * dialog is already open on owner when it is returned. A file-local Named extension lets each
 * label be named in the same expression that adds it.
 */
using System;
using AlteTor.App;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Полный отчёт как его отправит "Копировать" один в один, заодно диагностика,
/// чьё содержимое человек проверил своими глазами.
/// </summary>
public static class PayloadDialog
{
    /// <summary>Сообщение внутри скролла, кнопка копирования показывает, что уйдёт на сервер.</summary>
    public static KitDialog Open(Control owner, string payload, int images)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(payload);

        var content = new VBoxContainer { Name = "Payload", ThemeTypeVariation = Variations.GapSm };
        content.AddChild(KitText.Make(TextStyle.Body, () => L.Feedback.Payload.Body, true).Named("About"));
        content.AddChild(KitText.Make(TextStyle.Caption, () => L.Feedback.Payload.Images(images)).Named("Images"));

        var json = new TextEdit
        {
            Name = "Json",
            Text = payload,
            Editable = false,
            ContextMenuEnabled = false,
            WrapMode = TextEdit.LineWrappingMode.None,
            CustomMinimumSize = new Vector2(0, 340),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.All,
        };
        // The monospace font is looked up through owner's app host.
        json.AddThemeFontOverride(ThemeItems.Font, AppHost.Of(owner).Fonts.Mono());
        content.AddChild(json);

        var copied = KitText.Make(TextStyle.Caption, () => L.Feedback.Payload.Copied).Named("Copied");
        // Hidden until the first copy. Once shown it stays visible, so later copies change nothing
        // on screen.
        copied.Visible = false;
        content.AddChild(copied);

        var copy = new KitButton(ButtonKind.Secondary, () => L.Feedback.Payload.Copy, Icon.Copy)
        {
            Name = "Copy",
        };
        copy.Pressed += () =>
        {
            // Copies the captured payload argument rather than json.Text. Because the editor is
            // read-only, both are the same.
            DisplayServer.ClipboardSet(payload);
            copied.Visible = true;
        };
        var close = new KitButton(ButtonKind.Ghost, () => L.Common.Close) { Name = "Close" };
        var dialog = new KitDialog(() => L.Feedback.Payload.Title, content,
            [(copy, DialogRole.Secondary), (close, DialogRole.Cancel)], true);
        // Wired only here because the handler needs the dialog instance created just above.
        close.Pressed += dialog.Close;
        dialog.Open(owner);
        return dialog;
    }
}

/// <summary>Names a label in the same expression that builds it.</summary>
file static class LabelNames
{
    /// <summary>
    /// Returns the same label, so the call can sit inside AddChild.
    /// </summary>
    public static Label Named(this Label label, string name)
    {
        label.Name = name;
        return label;
    }
}
