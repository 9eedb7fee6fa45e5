namespace AlteTor.Api.Admin;

/// <summary>
/// The entries side of the ledger: reading and exporting what it holds, and the checks
/// that stand over it.
/// </summary>
public interface IAdminLedgerGateway
{
    /// <summary>
    /// Pages go only backward through the before cursor; unlike the audit log's entries, there is
    /// no after cursor here.
    /// </summary>
    Task<LedgerPage> TransactionsAsync(LedgerFilter filter, long? before, int limit, CancellationToken cancel);

    Task<LedgerTransactionView> TransactionAsync(long id, Guid? company, CancellationToken cancel);

    /// <summary>Every row the filter matches.</summary>
    Task<LedgerExportFile> ExportAsync(LedgerFilter filter, CancellationToken cancel);

    /// <param name="withOnDemand">
    /// Whether on-demand checks are listed with the rest.
    /// </param>
    Task<LedgerCheckPage> ChecksAsync(bool withOnDemand, long? before, int limit, CancellationToken cancel);

    Task<LedgerCheckRun> RunCheckAsync(LedgerCheckRequest request, CancellationToken cancel);
}
