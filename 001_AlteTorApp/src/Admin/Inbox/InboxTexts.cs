using AlteTor.Api.Admin;
using AlteTor.Localization;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Mensagem pra cada código que a API manda.
/// </summary>
public static class InboxTexts
{
    /// <summary>
    /// Nome da etiqueta pra fila. Fora dos códigos conhecidos (servidor
    /// mais novo) vira Unknown.
    /// </summary>
    public static Msg Status(InternalStatus? status) => status switch
    {
        InternalStatus.New => L.Admin.Feedback.Internal.New,
        InternalStatus.Triaged => L.Admin.Feedback.Internal.Triaged,
        InternalStatus.WaitingForInfo => L.Admin.Feedback.Internal.WaitingForInfo,
        InternalStatus.Planned => L.Admin.Feedback.Internal.Planned,
        InternalStatus.Fixed => L.Admin.Feedback.Internal.Fixed,
        InternalStatus.WontFix => L.Admin.Feedback.Internal.WontFix,
        InternalStatus.Duplicate => L.Admin.Feedback.Internal.Duplicate,
        InternalStatus.CannotReproduce => L.Admin.Feedback.Internal.CannotReproduce,
        _ => L.Admin.Feedback.Internal.Unknown,
    };

    /// <summary>
    /// O que está errado num campo da triagem.
    /// </summary>
    public static Msg Issue(TriageIssue issue) => issue switch
    {
        TriageIssue.NoteRequired => L.Admin.Feedback.Triage.IssueNoteRequired,
        TriageIssue.NoteNotAllowed => L.Admin.Feedback.Triage.IssueNoteNotAllowed,
        TriageIssue.NoteTooLong => L.Admin.Feedback.Triage.IssueNoteTooLong,
        TriageIssue.TooManyTags => L.Admin.Feedback.Triage.IssueTooManyTags,
        TriageIssue.BadTag => L.Admin.Feedback.Triage.IssueBadTag,
        TriageIssue.OriginalRequired => L.Admin.Feedback.Triage.IssueOriginalRequired,
        _ => L.Admin.Feedback.Triage.IssueOriginalIsItself,
    };
}
