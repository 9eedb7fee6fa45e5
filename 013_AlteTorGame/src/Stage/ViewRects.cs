using AlteTor.Stage;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Stage;

/// <summary>
/// Conversions from logical and Godot rectangles into view rectangles.
/// </summary>
internal static class ViewRects
{
    /// <summary>
    /// A field-for-field copy with no offset or scaling, unlike the Rect2 overload, which subtracts
    /// the window origin.
    /// </summary>
    public static ViewRect ToView(this LogicalRect rect) =>
        new(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>
    /// A global screen rectangle expressed relative to <paramref name="origin"/>, the window's own
    /// position on screen — the space view rectangles are measured and hit tested in.
    /// </summary>
    public static ViewRect ToView(this Rect2 rect, Vector2 origin) =>
        new(rect.Position.X - origin.X, rect.Position.Y - origin.Y, rect.Size.X, rect.Size.Y);
}
