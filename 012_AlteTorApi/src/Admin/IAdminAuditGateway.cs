namespace AlteTor.Api.Admin;

/// <summary>
/// The tamper-evident office log.
/// </summary>
public interface IAdminAuditGateway
{
    /// <summary>
    /// Takes no AuditFilter, so its answer cannot depend on the filter used for entries or for the
    /// export.
    /// </summary>
    Task<AuditChainState> ChainAsync(CancellationToken cancel);

    /// <summary>
    /// A page of entries. Pass nothing for the newest page; pass a cursor in
    /// <paramref name="before"/> to go further back, or in <paramref name="after"/> to
    /// return to something already seen.
    /// </summary>
    Task<AuditPage> EntriesAsync(AuditFilter filter, long? before, long? after, int limit, CancellationToken cancel);

    /// <summary>
    /// The whole filtered log as the server wrote it.
    /// </summary>
    Task<AuditExportFile> ExportAsync(AuditFilter filter, CancellationToken cancel);
}
