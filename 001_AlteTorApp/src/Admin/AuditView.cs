using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin;

/// <summary>What the audit screen renders: the filter as it stands and the pages loaded under it.</summary>
/// <param name="HasMore">Whether there is a page further back.</param>
/// <param name="LoadingMore">A further page on its way.</param>
public sealed record AuditView(
  AdminLoad Load,
  AuditFilter Filter,
  IReadOnlyList<AuditEntry> Entries,
  bool HasMore,
  bool LoadingMore,
  AuditChainState? Chain,
  bool Exporting,
  AppError? Error)
{
  /// <summary>
  /// The starting state: no filter, nothing loaded and no chain state yet.
  /// </summary>
  public static AuditView Idle { get; } = new(AdminLoad.Idle, AuditFilter.None, [], false, false, null, false, null);
}
