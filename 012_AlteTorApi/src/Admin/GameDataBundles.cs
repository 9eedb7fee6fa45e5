namespace AlteTor.Api.Admin;

/// <summary>One <c>GameDataBundle</c> row, flattened for the admin API.</summary>
public sealed record GameDataBundleInfo(
    string Hash,
    string BuiltFrom,
    GameDataBundleState State,
    bool Passed,
    int BlockingProblems,
    DateTimeOffset CreatedAt,
    long? ScheduledUt,
    long? ActivatedUt);

/// <summary>One hard-validator problem, as recorded on the bundle's <c>ValidatorResult</c>.</summary>
/// <remarks>
///     <paramref name="Check" /> is the check's name and <paramref name="Message"/> its failure text.
/// </remarks>
public sealed record ValidatorProblem(string Check, string Message);

/// <summary>One hard validator and the problems it recorded.</summary>
/// <remarks>
///     <paramref name="Blocks" /> is whether that validator <em>fails the bundle</em>.
/// </remarks>
public sealed record ValidatorRow(
    string Validator,
    bool Blocks,
    ValidatorState State,
    IReadOnlyList<ValidatorProblem> Problems);

/// <summary>One row of the bundle's <c>ItemCost</c> cost model.</summary>
/// <remarks>
///     Use <see cref="NameIn" /> to resolve the localized name.
/// </remarks>
public sealed record CostRow(
    string Item,
    string NameEn,
    string NamePtBr,
    string Unit,
    double OperatorHours,
    double TechnicianHours,
    double EnergyMWh,
    double RawTonnes)
{
    /// <summary>Locale-aware name: PT-BR column, falling back to English.</summary>
    /// <remarks>
    ///     A <paramref name="locale" /> starting with <c>pt</c> takes the PT-BR column when it is not empty;
    ///     anything else takes English.
    /// </remarks>
    public string NameIn(string locale) =>
        locale.StartsWith("pt", StringComparison.Ordinal) && NamePtBr.Length > 0
            ? NamePtBr
            : NameEn;
}

/// <summary>One <c>GameDataBundle</c> with its validator report and cost model.</summary>
public sealed record GameDataBundleDetail(GameDataBundleInfo Bundle, IReadOnlyList<ValidatorRow> Rows, IReadOnlyList<CostRow> Costs);
