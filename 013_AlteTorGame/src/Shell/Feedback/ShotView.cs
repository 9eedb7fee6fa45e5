/*
 * Draws a screenshot with crop and cover edits applied, and shows a live drag frame on top.
 * ShowAsync decodes the PNG off the main thread and turns it into a texture; until then, or if
 * decoding fails, only a faint placeholder is drawn. Shown fits the visible (cropped) part into
 * the control with preserved aspect ratio, and ToShownPixels and InControl convert between control
 * points and image pixels through that same fit. Setting Edits or calling ShowDrag queues a
 * redraw.
 */
using System;
using System.Threading.Tasks;
using AlteTor.App;
using AlteTor.App.Feedback;
using AlteTor.Core;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Скриншот в редакторе, с закрашиванием поверх.
/// </summary>
public partial class ShotView : Control
{
    private static readonly Color Cover = GamePalette.ToGodot(ShotPixels.Cover);

    private ImageTexture? _texture;
    private PixelSize _size;
    private ShotEdits _edits = ShotEdits.None;
    private PixelRect? _drag;
    private bool _dragCovers;

    public bool Loaded => _texture is not null;

    public ShotEdits Edits
    {
        get => _edits;
        set
        {
            // A null value is treated as no edits, so drawing never has to check for null.
            _edits = value ?? ShotEdits.None;
            QueueRedraw();
        }
    }

    public async Task ShowAsync(byte[] png, PixelSize size, ShotEdits edits, IMainThread main)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(main);
        _size = size;
        Edits = edits;

        Image? image = await MainThreadHop.OnMainAsync(
            main,
            Task.Run(() => Decode(png)));
        // The control may have been freed while decoding ran, so the image is discarded in that
        // case.
        if (!GodotObject.IsInstanceValid(this) || image is null)
        {
            image?.Dispose();
            return;
        }

        // Any earlier texture is released before being replaced.
        _texture?.Dispose();
        _texture = ImageTexture.CreateFromImage(image);
        image.Dispose();
        QueueRedraw();
    }

    /// <summary>Где видимая часть стоит сейчас в контроле.</summary>
    public Rect2 Shown()
    {
        PixelRect visible = _edits.Visible(_size);
        if (visible.Width <= 0 || visible.Height <= 0 || Size.X <= 0 || Size.Y <= 0)
        {
            return new Rect2(Vector2.Zero, Size);
        }

        // Uniform scale to fit. For a 520x320 control and a 1040x480 visible part, scale is
        // min(0.5, 0.667) = 0.5, giving 520x240 placed at (0, 40).
        float scale = Math.Min(Size.X / visible.Width, Size.Y / visible.Height);
        Vector2 to = new(visible.Width * scale, visible.Height * scale);
        return new Rect2((Size - to) / 2f, to);
    }

    /// <summary>Точка контрола в пиксели картинки, в видимой части.</summary>
    public (int x, int y) ToShownPixels(Vector2 point)
    {
        Rect2 shown = Shown();
        PixelRect visible = _edits.Visible(_size);
        // Inverts Shown. With the sizes above, point (260, 160) maps to (520, 240); points outside
        // the image are clamped to its edges, so a drag may start in the letterbox bars.
        float x = (point.X - shown.Position.X) / shown.Size.X * visible.Width;
        float y = (point.Y - shown.Position.Y) / shown.Size.Y * visible.Height;
        return (
            (int)Math.Round(Math.Clamp(x, 0, visible.Width)),
            (int)Math.Round(Math.Clamp(y, 0, visible.Height)));
    }

    /// <summary>Рамка перетаскивания; covers — закрашивать ли её.</summary>
    public void ShowDrag(PixelRect? drag, bool covers)
    {
        _drag = drag;
        _dragCovers = covers;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture is null)
        {
            DrawRect(new Rect2(Vector2.Zero, Size), GamePalette.WithAlpha(GamePalette.Text, 0.05f));
            return;
        }

        Rect2 shown = Shown();
        PixelRect visible = _edits.Visible(_size);
        DrawTextureRectRegion(
            _texture,
            shown,
            new Rect2(visible.X, visible.Y, visible.Width, visible.Height));
        foreach (PixelRect cover in _edits.Covers)
        {
            // Covers are stored in full-image pixels, so only their overlap with the visible part
            // is drawn.
            PixelRect part = cover.Intersect(visible);
            if (part.Width > 0)
            {
                DrawRect(InControl(part, visible, shown), Cover);
            }
        }

        if (_drag is { } drag && drag.Width > 0 && drag.Height > 0)
        {
            // Drag coordinates are relative to the visible part, so they are shifted back into
            // full-image pixels first.
            Rect2 at = InControl(
                new PixelRect(drag.X + visible.X, drag.Y + visible.Y, drag.Width, drag.Height),
                visible,
                shown);
            if (_dragCovers)
            {
                DrawRect(at, GamePalette.WithAlpha(Cover, 0.8f));
            }

            DrawRect(at, GamePalette.Accent, filled: false, width: 2);
        }

        DrawRect(shown, GamePalette.Line, filled: false, width: 1);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationPredelete)
        {
            _texture?.Dispose();
            _texture = null;
        }
    }

    private static Rect2 InControl(PixelRect part, PixelRect visible, Rect2 shown)
    {
        // One scale serves both axes because Shown keeps the aspect ratio.
        float scale = shown.Size.X / visible.Width;
        return new Rect2(
            shown.Position + new Vector2((part.X - visible.X) * scale, (part.Y - visible.Y) * scale),
            new Vector2(part.Width * scale, part.Height * scale));
    }

    private static Image? Decode(byte[] png)
    {
        Image image = new();
        // Returns null if the bytes are not a loadable PNG; ShowAsync then leaves the placeholder
        // in place.
        if (image.LoadPngFromBuffer(png) == Error.Ok)
        {
            return image;
        }

        image.Dispose();
        return null;
    }

}
