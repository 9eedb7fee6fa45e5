using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// The screen's copy of the open record: its <see cref="Id"/>, the loaded <see cref="Case"/>,
/// the triage <see cref="Draft"/>, the <see cref="Issue"/> being edited, and busy and error state.
/// <see cref="IssueStep"/> is derived from the loaded case's issue.
/// </summary>
public sealed record CaseView(
    Guid? Id,
    TeamFeedbackView? Case,
    TriageDraft? Draft,
    IssueEdit? Issue,
    bool Busy,
    AppError? Error)
{
    /// <summary>
    /// Id is null here, as default of Guid? is null.
    /// </summary>
    public static CaseView None { get; } = new(default, null, null, null, false, null);

    /// <summary>
    /// With no case loaded this falls back to Create, whatever Issue holds.
    /// </summary>
    public IssueStep IssueStep => Case is null ? IssueStep.Create : IssueFlow.StepOf(Case.Issue, Case.IssuesOn);
}
