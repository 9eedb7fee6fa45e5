using AlteTor.Domain;

namespace AlteTor.App.Feedback;

/// <summary>Where the thread read stands.</summary>
public enum ThreadLoad
{
    /// <summary>
    /// Loading is the zero value; unlike the other load phases there is no Idle.
    /// </summary>
    Loading,
    Ready,
    /// <summary>Gone or not theirs — the same thing from the server, so the same from here.</summary>
    NotFound,
    Failed,
}
