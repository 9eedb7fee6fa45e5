/*
 * Declares plain records for a queued feedback item and its images, plus a rectangle record that
 * converts to and from PixelRect.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlteTor.Session;

namespace AlteTor.App.Feedback;

internal sealed record RectFile(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Of and ToRect pass X, Y, Width and Height across in the same order, with no checks or
    /// changes either way.
    /// </summary>
    public static RectFile Of(PixelRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
    public PixelRect ToRect() => new(X, Y, Width, Height);
}

internal sealed record QueuedFile(
    Guid Id,
    DateTimeOffset CreatedAt,
    string Kind,
    string Summary,
    string Payload,
    IReadOnlyList<QueuedImage> Images,
    bool Anonymous,
    string AccountId);

internal sealed record QueuedImage(string Format);
