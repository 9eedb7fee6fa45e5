using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;

namespace AlteTor.App.Admin;

/// <summary>
/// What the roadmap section holds right now - the document, whether a change is being sent, and what
/// the last load or change-ask failed with.
/// </summary>
public sealed record RoadmapView(AdminLoad Load, RoadmapDocument? Document, bool Sending, AppError? Error)
{
    /// <summary>
    /// Before anything has been asked - the state a logout has to leave behind too, or one account's
    /// roadmap would still be on screen when the next one signs in.
    /// </summary>
    public static RoadmapView Idle { get; } = new(AdminLoad.Idle, Document: null, Sending: false, Error: null);
}
