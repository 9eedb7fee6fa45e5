/*
 * Shapes of the admin ledger views: paged transaction lists, a single-transaction view with asset
 * pairs and a provenance tree, check runs with their findings, and item grants. Each paged type
 * returns a nullable NextBefore cursor beside its rows, so a page can come back without one.
 */
namespace AlteTor.Contracts.Admin;

/// <summary>The universes a ledger line can belong to, for the transaction list and the export.</summary>
public enum World { Live, Test }

public enum LedgerActorDtoType { Player, Staff, System }

public enum LedgerCauseDtoType { Command, Job, Grant }

public enum LedgerAccountDtoKind { Holding, Reserved, Source, Sink }

public enum LedgerCheckRunDtoKind { Incremental, Full, OnDemand }

public enum LedgerCheckFindingDtoRule { Unbalanced, BalanceDrift, Negative, AssetSum }

public enum GrantRecordDtoDirection { Take, Give }

public enum GrantRecordDtoReasonCategory { Compensation, Correction, Test, Other }

/// <summary>
/// GrantRecordDtoDirection and ItemGrantDtoDirection repeat the same two members as separate types,
/// so a value of one maps to the other by name, not by type.
/// </summary>
public enum ItemGrantDtoDirection { Take, Give }

public sealed class LedgerPageDto
{
    public ICollection<LedgerTransactionDto> Transactions { get; set; } = [];
    public long? NextBefore { get; set; }
}

public sealed class LedgerTransactionDto
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// Ut is a long kept beside the DateTimeOffset At, so a transaction carries both readings of
    /// its time.
    /// </summary>
    public long Ut { get; set; }
    public DateTimeOffset At { get; set; }
    public LedgerActorDto Actor { get; set; } = new();
    public LedgerCauseDto Cause { get; set; } = new();
    /// <summary>
    /// Parents holds other transaction ids as a flat list; the nested form is
    /// LedgerProvenanceNodeDto.
    /// </summary>
    public ICollection<long> Parents { get; set; } = [];
    /// <summary>
    /// Metadata is one string, not a structured object, so callers parse it themselves to reach any
    /// field in it.
    /// </summary>
    public string Metadata { get; set; } = "";
    public ICollection<LedgerLineDto> Lines { get; set; } = [];
}

public sealed class LedgerActorDto
{
    public LedgerActorDtoType Type { get; set; }
    public string Id { get; set; } = "";
}

public sealed class LedgerCauseDto
{
    public LedgerCauseDtoType Type { get; set; }
    public string Id { get; set; } = "";
}

public sealed class LedgerLineDto
{
    public int LineNo { get; set; }
    public LedgerAccountDto Account { get; set; } = new();
    /// <summary>
    /// Quanta is a signed long, so a line can carry a negative amount.
    /// </summary>
    public long Quanta { get; set; }
}

public sealed class LedgerAccountDto
{
    public string Owner { get; set; } = "";
    public string Asset { get; set; } = "";
    /// <summary>
    /// Container is nullable: an account can exist without one.
    /// </summary>
    public Guid? Container { get; set; }
    public LedgerAccountDtoKind Kind { get; set; }
}

public sealed class LedgerTransactionViewDto
{
    public LedgerTransactionDto Transaction { get; set; } = new();
    public ICollection<LedgerPairDto> Pairs { get; set; } = [];
    public LedgerProvenanceNodeDto Provenance { get; set; } = new();
}

public sealed class LedgerPairDto
{
    public string Asset { get; set; } = "";
    /// <summary>
    /// From and To hold ints, the same type as LedgerLineDto.LineNo, grouped under a single Asset.
    /// </summary>
    public ICollection<int> From { get; set; } = [];
    public ICollection<int> To { get; set; } = [];
}

/// <summary>
/// Nodes nest through Parents to form a tree; Repeated and Truncated are per-node flags, and Ut is
/// nullable here though it is required on a transaction.
/// </summary>
public sealed class LedgerProvenanceNodeDto
{
    public long Id { get; set; }
    public long? Ut { get; set; }
    public string Kind { get; set; } = "";
    public ICollection<LedgerProvenanceNodeDto> Parents { get; set; } = [];
    public bool Repeated { get; set; }
    public bool Truncated { get; set; }
}

public sealed class LedgerCheckPageDto
{
    public ICollection<LedgerCheckRunDto> Runs { get; set; } = [];
    public long? NextBefore { get; set; }
}

public sealed class LedgerCheckRunDto
{
    /// <summary>
    /// Id is nullable, unlike most ids here, so a run can be reported without one.
    /// </summary>
    public long? Id { get; set; }
    public LedgerCheckRunDtoKind Kind { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public long Ut { get; set; }
    public long Transactions { get; set; }
    public long Accounts { get; set; }
    /// <summary>
    /// FindingCount is carried apart from Findings; nothing here keeps the two equal.
    /// </summary>
    public long FindingCount { get; set; }
    public ICollection<LedgerCheckFindingDto> Findings { get; set; } = [];
    public LedgerCheckScopeDto? Scope { get; set; }
}

public sealed class LedgerCheckFindingDto
{
    public LedgerCheckFindingDtoRule Rule { get; set; }
    public string Asset { get; set; } = "";
    public long? TxId { get; set; }
    public long? AccountId { get; set; }
    /// <summary>
    /// Expected and Found are doubles, while line amounts are long Quanta, so a comparison crosses
    /// from integer to floating point and values above 2^53 lose precision.
    /// </summary>
    public double Expected { get; set; }
    public double Found { get; set; }
}

public sealed class LedgerCheckScopeDto
{
    public string? Asset { get; set; }
    public string? Owner { get; set; }
    public long? FromUt { get; set; }
    public long? ToUt { get; set; }
}

/// <summary>
/// The scope reported on a run names an Owner string, while this request takes a Company Guid; the
/// two shapes do not match field for field.
/// </summary>
public sealed class RunLedgerCheckDto
{
    public string? Asset { get; set; }
    public Guid? Company { get; set; }
    public long? FromUt { get; set; }
    public long? ToUt { get; set; }
}

public sealed class GrantPageDto
{
    public ICollection<GrantRecordDto> Grants { get; set; } = [];
    public long? NextBefore { get; set; }
}

public sealed class GrantRecordDto
{
    public long TransactionId { get; set; }
    public long Ut { get; set; }
    public DateTimeOffset At { get; set; }
    public GrantRecordDtoDirection Direction { get; set; }
    public Guid CompanyId { get; set; }
    public Guid Container { get; set; }
    public string Item { get; set; } = "";
    public long Quanta { get; set; }
    /// <summary>
    /// StaffAccountId and ReasonCategory are nullable, so a record can come without either.
    /// </summary>
    public string? StaffAccountId { get; set; }
    public GrantRecordDtoReasonCategory? ReasonCategory { get; set; }
    public string CommandId { get; set; } = "";
}

public sealed class ItemGrantDto
{
    public ItemGrantDtoDirection Direction { get; set; }
    public Guid CompanyId { get; set; }
    public Guid Container { get; set; }
    public string Place { get; set; } = "";
    public string Item { get; set; } = "";
    public long Quanta { get; set; }
    public long Before { get; set; }
    public long After { get; set; }
    public long TransactionId { get; set; }
}
