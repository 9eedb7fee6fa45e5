/*
 * Shapes of the admin view of game-data bundles: a list of bundle summaries, a detail that adds
 * the validators' report, and a diff against another bundle. The report nests one result per
 * validator, each with its own problems, and the diff pairs a count summary with one change per
 * path in a data file. The types only hold data and make no checks of their own.
 */
namespace AlteTor.Contracts.Admin;

public enum GameDataBundleStatus { Draft, ValidationFailed, Scheduled, Active, Retired }

public enum GameDataValidator { Schema, References, CostConstants }

public enum GameDataValidatorStatus { Passed, Failed, Reported, NotRun }

public enum GameDataFile { Items, Recipes, Buildings }

public enum GameDataChangeDtoKind { Added, Removed, Changed }

public sealed class GameDataBundleListDto
{
    public ICollection<GameDataBundleSummaryDto> Items { get; set; } = [];
}

public class GameDataBundleSummaryDto
{
    public string Hash { get; set; } = "";
    public string BuiltFrom { get; set; } = "";
    public GameDataBundleStatus Status { get; set; }
    public bool Passed { get; set; }
    public int BlockingProblems { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// ScheduledUt and ActivatedUt are nullable, so a missing moment is told apart from a zero one.
    /// </summary>
    public long? ScheduledUt { get; set; }
    public long? ActivatedUt { get; set; }
}

/// <summary>
/// The detail derives from the summary, so it carries every summary field plus the report.
/// </summary>
public sealed class GameDataBundleDetailDto : GameDataBundleSummaryDto
{
    public GameDataReportDto Report { get; set; } = new();
}

public sealed class GameDataReportDto
{
    public ICollection<GameDataValidatorResultDto> Results { get; set; } = [];
}

public sealed class GameDataValidatorResultDto
{
    public GameDataValidator Validator { get; set; }
    public bool Blocks { get; set; }
    public GameDataValidatorStatus Status { get; set; }
    public ICollection<GameDataProblemDto> Problems { get; set; } = [];

    /// <summary>The validator's own findings; they read as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    public object? Details { get; set; }
}

public sealed class GameDataProblemDto
{
    public string Check { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class GameDataDiffDto
{
    /// <summary>
    /// Summary and Changes are separate members, and nothing here keeps Summary's counts equal to
    /// the number of Changes.
    /// </summary>
    public string Against { get; set; } = "";
    public GameDataDiffSummaryDto Summary { get; set; } = new();
    public ICollection<GameDataChangeDto> Changes { get; set; } = [];
}

public sealed class GameDataDiffSummaryDto
{
    public int Added { get; set; }
    public int Removed { get; set; }
    public int Changed { get; set; }
}

public sealed class GameDataChangeDto
{
    public GameDataFile File { get; set; }
    public string Path { get; set; } = "";
    public GameDataChangeDtoKind Kind { get; set; }
    /// <summary>
    /// Before and After are strings, so each changed value travels as text whatever its type in the
    /// data file.
    /// </summary>
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
}
