using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

/// <summary>
/// Tout ce qu'affiche le détail d'un avis. <c>Load</c> dit pourquoi il n'y en a
/// pas pour l'instant; une erreur d'envoi d'un commentaire ne cache jamais le fil
/// déjà à l'écran, qui reste lisible et rerépondable.
/// </summary>
public sealed record ThreadView(
    ThreadLoad Load,
    FeedbackDetail? Detail,
    AppError? Error,
    bool Commenting,
    AppError? CommentError);

/// <summary>Ce qu'il faut pour ouvrir le coeur du fil, déjà connectés aux services.</summary>
public sealed record FeedbackThreadOptions(
    IFeedbackGateway Gateway,
    MyFeedbacks Mine,
    Reactor Reactor,
    IMainThread Main,
    ClientLog Log);
