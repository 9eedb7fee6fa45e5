namespace AlteTor.Api.Admin;

/// <summary>A node in a transaction's recursive provenance tree.</summary>
public sealed record ProvenanceNode(
    long Id,
    long? Ut,
    string Kind,
    IReadOnlyList<ProvenanceNode> Parents,
    bool Repeated,
    bool Truncated);

/// <summary>A fully reconstructed transaction, its legs and its provenance.</summary>
public sealed record LedgerTransactionView(
    LedgerTransaction Transaction,
    IReadOnlyList<LedgerPair> Pairs,
    ProvenanceNode Provenance);

/// <summary>A generated export document.</summary>
public sealed record LedgerExportFile(string FileName, byte[] Content, bool Truncated);

/// <summary>One reported inconsistency.</summary>
public sealed record LedgerCheckFinding(
    string Rule,
    string Asset,
    long? TxId,
    long? AccountId,
    double Expected,
    double Found)
{
    /// <summary>The numeric difference between what was expected and what was found.</summary>
    public double Difference => Found - Expected;
}

/// <summary>The inputs a consistency check ran over.</summary>
public sealed record LedgerCheckScope(string Asset, string Owner, long? FromUt, long? ToUt);
