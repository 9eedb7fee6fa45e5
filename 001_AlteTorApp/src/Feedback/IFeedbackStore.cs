using System;
using System.Collections.Generic;

namespace AlteTor.App.Feedback;

/// <summary>Where the draft, its captures and the outbox are kept on disk.</summary>
public interface IFeedbackStore
{
    SavedDraft? LoadDraft();
    void SaveDraft(SavedDraft draft);
    void DeleteDraft();

    /// <summary>
    /// Captures are stored by id; any id left out of a later KeepCaptures call is removed, even one
    /// just saved.
    /// </summary>
    void SaveCapture(Guid id, byte[] png);
    byte[]? LoadCapture(Guid id);

    /// <summary>Keep these captures and remove the rest.</summary>
    void KeepCaptures(IReadOnlyCollection<Guid> ids);

    IReadOnlyList<QueuedFeedback> LoadQueue();
    void Enqueue(QueuedFeedback feedback);
    void Remove(Guid id);
}
