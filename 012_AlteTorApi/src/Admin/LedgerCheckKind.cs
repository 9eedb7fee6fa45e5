/*
 * Lists the three kinds of ledger check: incremental, full, on demand.
 */
namespace AlteTor.Api.Admin;

public enum LedgerCheckKind { Incremental, Full, OnDemand }
