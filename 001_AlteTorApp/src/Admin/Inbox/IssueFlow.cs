using AlteTor.Api.Admin;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// O que mostra na seção de issue do detalhe.
/// Sem pedido (ou estado desconhecido), cria quando issues estão ligadas.
/// </summary>
public static class IssueFlow
{
    /// <summary>
    /// The issuesOn flag only matters when there is no request or its status is unknown. A Created,
    /// Pending or Failed request shows even with issues off.
    /// </summary>
    public static IssueStep StepOf(IssueRequest? request, bool issuesOn) =>
        request?.Status switch
        {
            IssueStatus.Created => IssueStep.Open,
            IssueStatus.Pending => IssueStep.Pending,
            IssueStatus.Failed => IssueStep.Failed,
            _ => issuesOn ? IssueStep.Create : IssueStep.Off,
        };
}
