using System.Threading.Tasks;
using AlteTor.Api.Feedback;

namespace AlteTor.App.Feedback;

/// <summary>Turns a screenshot and its edits into an upload.</summary>
public interface IShotEncoder
{
    /// <summary>
    /// Awaited during the Preparing stage, which covers encoding pictures before the send.
    /// </summary>
    Task<FeedbackImageUpload> EncodeAsync(byte[] png, PixelSize size, ShotEdits edits);
}
