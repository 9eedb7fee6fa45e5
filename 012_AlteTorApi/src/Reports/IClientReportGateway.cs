/*
 * Submits one crash or performance report, answered as accepted, refused or later.
 */
namespace AlteTor.Api.Reports;

public enum ClientReportKind { Crash, Performance }

public enum ClientReportOutcome { Accepted, Refused, Later }

public interface IClientReportGateway
{
    Task<ClientReportOutcome> SubmitAsync(ClientReport report, CancellationToken cancel);
}
