using System.Threading.Tasks;

namespace AlteTor.App.Feedback;

/// <summary>What the app can tell the form about what is on screen.</summary>
public interface IFeedbackScene
{
    /// <summary>Take a screenshot.</summary>
    Task<CapturedShot?> CaptureAsync();

    /// <summary>Collect the facts sent along with the feedback.</summary>
    Task<FeedbackSnapshot> SnapshotAsync();
}
