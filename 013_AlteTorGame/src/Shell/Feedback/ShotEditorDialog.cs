/*
 * Builds a modal editor in which the user crops a screenshot or paints covered rectangles over it,
 * and hands the resulting edits back through a callback. A ShotEditor holds the edit state and the
 * current tool. Toolbar toggles, Undo and Reset drive that editor, and its Changed event feeds
 * Refresh, which pushes the edits into the ShotView and updates the buttons and hints. Left-button
 * drags on the view are converted to pixels of the visible part of the image, previewed live, and
 * passed to the editor on release. Done closes the dialog and reports the final edits.
 */
using System;
using AlteTor.App.Feedback;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Редактор скриншота: обрезка и закрашивание.
/// </summary>
public static class ShotEditorDialog
{
    /// <summary>
    /// Minimum size of the image area; the view letterboxes the visible part of the screenshot
    /// inside it.
    /// </summary>
    public static readonly Vector2 ImageSize = new(520, 320);

    public static KitDialog Open(
        Control owner,
        FeedbackShot shot,
        byte[] png,
        IMainThread main,
        Action<ShotEdits> done)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(shot);
        ArgumentNullException.ThrowIfNull(done);
        // Starts from the shot's saved edits, so reopening the editor continues earlier work.
        ShotEditor editor = new(shot.Size, shot.Edits);

        VBoxContainer body = new()
        {
            Name = "Editor",
            ThemeTypeVariation = Variations.GapSm
        };

        HBoxContainer tools = new()
        {
            Name = "Tools",
            ThemeTypeVariation = Variations.GapSm
        };
        ButtonGroup group = new();
        // Crop and Cover share one ButtonGroup, so only one tool is pressed at a time; Crop starts
        // pressed, matching the hint shown by the first Refresh.
        KitButton crop = new(ButtonKind.Toggle, static () => L.Feedback.Editor.Crop, Icon.Crop)
        {
            Name = "Crop",
            ButtonGroup = group,
            ButtonPressed = true
        };
        KitButton cover = new(ButtonKind.Toggle, static () => L.Feedback.Editor.Cover, Icon.Cover)
        {
            Name = "Cover",
            ButtonGroup = group
        };
        tools.AddChild(crop);
        tools.AddChild(cover);
        tools.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });

        KitButton undo = new(ButtonKind.Ghost, static () => L.Feedback.Editor.Undo, Icon.Undo)
        {
            Name = "Undo"
        };
        KitButton reset = new(ButtonKind.Ghost, static () => L.Feedback.Editor.Reset)
        {
            Name = "Reset"
        };
        tools.AddChild(undo);
        tools.AddChild(reset);
        body.AddChild(tools);

        Label cropHint = Hint("CropHint", static () => L.Feedback.Editor.CropHint);
        Label coverHint = Hint("CoverHint", static () => L.Feedback.Editor.CoverHint);
        body.AddChild(cropHint);
        body.AddChild(coverHint);

        ShotView view = new()
        {
            Name = "Image",
            CustomMinimumSize = ImageSize,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Cross,
            Edits = editor.Edits
        };
        body.AddChild(view);
        // The task is not awaited: the dialog opens at once and the view draws a placeholder until
        // the PNG is decoded.
        _ = view.ShowAsync(png, shot.Size, editor.Edits, main);

        KitButton confirm = new(ButtonKind.Primary, static () => L.Feedback.Editor.Done)
        {
            Name = "Done"
        };
        KitDialog dialog = new(
            static () => L.Feedback.Editor.Title,
            body,
            new[]
            {
                (new KitButton(ButtonKind.Secondary, static () => L.Kit.Dialog.Cancel)
                {
                    Name = "Cancel"
                }, DialogRole.Cancel),
                (confirm, DialogRole.Primary)
            },
            true);

        // Brings the view, Undo/Reset availability and the tool hint in line with the editor;
        // Reset is disabled while the edits equal ShotEdits.None.
        void Refresh()
        {
            view.Edits = editor.Edits;
            undo.Off = !editor.CanUndo;
            reset.Off = editor.Edits.Equals(ShotEdits.None);
            cropHint.Visible = editor.Tool == ShotTool.Crop;
            coverHint.Visible = editor.Tool == ShotTool.Cover;
        }

        editor.Changed += Refresh;
        // Only the "on" event is handled, because the group also fires Toggled(false) on the
        // button being released; Refresh is called directly so the hint switches with the tool.
        crop.Toggled += on =>
        {
            if (on)
            {
                editor.Tool = ShotTool.Crop;
                Refresh();
            }
        };
        cover.Toggled += on =>
        {
            if (on)
            {
                editor.Tool = ShotTool.Cover;
                Refresh();
            }
        };
        undo.Pressed += editor.Undo;
        reset.Pressed += editor.Reset;

        (int x, int y)? from = null;
        view.GuiInput += input =>
        {
            // A drag exists only between a left press and its release; `from` holds the start
            // point in pixels of the visible part.
            if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left } press)
            {
                if (press.Pressed)
                {
                    from = view.ToShownPixels(press.Position);
                    view.AcceptEvent();
                }
                else if (from is { } start)
                {
                    (int x, int y) end = view.ToShownPixels(press.Position);
                    // The drag preview is cleared before the edit is applied, so the view does not
                    // keep drawing a stale frame.
                    from = null;
                    view.ShowDrag(null, false);
                    // FromCorners accepts the corners in either order, so dragging up or left
                    // works too.
                    editor.Apply(PixelRect.FromCorners(start.x, start.y, end.x, end.y));
                    view.AcceptEvent();
                }
            }
            else if (input is InputEventMouseMotion { } move && from is { } start)
            {
                (int x, int y) end = view.ToShownPixels(move.Position);
                // While moving, the frame is only previewed; in Cover mode the preview is also
                // filled.
                view.ShowDrag(
                    PixelRect.FromCorners(start.x, start.y, end.x, end.y),
                    editor.Tool == ShotTool.Cover);
                view.AcceptEvent();
            }
        };

        confirm.Pressed += () =>
        {
            // The dialog is closed before the callback, so the callback runs after the editor is
            // gone.
            dialog.Close();
            done(editor.Edits);
        };

        // The first Refresh sets the button states and hints before the dialog is shown.
        Refresh();
        dialog.Open(owner);
        return dialog;
    }

    /// <summary>
    /// Builds a caption-styled hint label whose text is re-read through the given function.
    /// </summary>
    private static Label Hint(string name, Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Caption, text, true);
        label.Name = name;
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }
}
