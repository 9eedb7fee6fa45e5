/*
 * Bundles the feedback form's dependencies into one immutable record, with two optional init-only
 * settings.
 */
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

public sealed record FeedbackFormOptions(IFeedbackStore Store,
    FeedbackOutbox Outbox, IShotEncoder Encoder, Func<string> AccountId,
    FeedbackDisk Disk, Reactor Reactor, IMainThread Main, TimeProvider Time,
    ClientLog Log)
{
    public ICrashedRunLog? CrashedRun { get; init; }

    /// <summary>
    /// Defaults to Guid.NewGuid; an object initializer can swap in another ID source.
    /// </summary>
    public Func<Guid> NewId { get; init; } = Guid.NewGuid;
}
