using AlteTor.Api.Feedback;
using AlteTor.Localization;

namespace AlteTor.App.Feedback;

/// <summary>
/// Libellés en clés de localisation: type et métier, jamais de texte en dur. Le
/// serveur n'a pas à savoir si on parle anglais ou chinois.
/// </summary>
public static class FeedbackTexts
{
    /// <summary>Dans l'ordre du menu.</summary>
    public static IReadOnlyList<FeedbackKind> Kinds { get; } = Enum.GetValues<FeedbackKind>();

    /// <summary>
    /// Null and values outside the known list both show the unknown-kind text.
    /// </summary>
    public static Msg Kind(FeedbackKind? kind) => kind switch
    {
        FeedbackKind.Problem => L.Feedback.Form.Kinds.Problem,
        FeedbackKind.Suggestion => L.Feedback.Form.Kinds.Suggestion,
        FeedbackKind.Balance => L.Feedback.Form.Kinds.Balance,
        FeedbackKind.Text => L.Feedback.Form.Kinds.Text,
        FeedbackKind.Performance => L.Feedback.Form.Kinds.Performance,
        FeedbackKind.Account => L.Feedback.Form.Kinds.Account,
        FeedbackKind.Other => L.Feedback.Form.Kinds.Other,
        _ => L.Feedback.Mine.UnknownKind,
    };

    public static string Code(FeedbackKind kind) => FactCodes.Of(kind);

    /// <summary>
    /// Le type reçu si l'on connaît ce type. Sinon <c>null</c>, jamais une erreur:
    /// un serveur déjà mis à jour peut en envoyer un autre.
    /// </summary>
    public static FeedbackKind? KindOf(string code)
    {
        // Linear scan in menu order; a null or unmatched code yields null.
        foreach (var kind in Kinds)
        {
            if (Code(kind) == code) return kind;
        }
        return null;
    }

    public static Msg Status(FeedbackStatus? status) => status switch
    {
        FeedbackStatus.Received => L.Feedback.Status.Received,
        FeedbackStatus.InAnalysis => L.Feedback.Status.InAnalysis,
        FeedbackStatus.Resolved => L.Feedback.Status.Resolved,
        _ => L.Feedback.Status.Unknown,
    };

    public static Msg Waiting(OutboxLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // A rate-limited line without an end time falls through to the plain waiting text.
        return line.Status switch
        {
            OutboxStatus.Sending => L.Feedback.Mine.SendingNow,
            OutboxStatus.RateLimited when line.Until is { } until => L.Feedback.Mine.WaitingUntil(until),
            OutboxStatus.NeedsAccount => L.Feedback.Mine.WaitingSignIn,
            _ => L.Feedback.Mine.Waiting,
        };
    }

    public static Msg Notice(FeedbackNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // A rate-limited notice without an end time reads as queued. The guarded arm must stay
        // above the bare one, or the time would never show. Any other kind, including ones added
        // later, reads as refused.
        return notice.Kind switch
        {
            FeedbackNoticeKind.Sent => L.Feedback.Toast.Sent,
            FeedbackNoticeKind.Queued => L.Feedback.Toast.Queued,
            FeedbackNoticeKind.RateLimited when notice.Until is { } until => L.Feedback.Toast.RateLimited(until),
            FeedbackNoticeKind.RateLimited => L.Feedback.Toast.Queued,
            _ => L.Feedback.Toast.Refused,
        };
    }

    /// <summary>L'action proposée, ou <c>null</c> s'il n'y en a pas.</summary>
    public static Msg? NoticeAction(FeedbackNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Every kind except Refused, unknown values included, offers the link to one's own
        // feedback.
        return notice.Kind != FeedbackNoticeKind.Refused ? L.Feedback.Toast.SeeMine : null;
    }
}
