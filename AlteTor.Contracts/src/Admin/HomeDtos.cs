/*
 * Shapes of the admin home page: a list of items, each placed in a block and gated by a
 * permission, plus the rule for heavy actions and the time the page was read.
 */
namespace AlteTor.Contracts.Admin;

public enum AdminHomeDtoBlock { None, Alerts, Queues, Numbers }

public enum AdminHomeItemDtoState { None, Shown, Refused, Unavailable }

public enum AdminHomeDtoHeavyActionRule { OnePerson, TwoPeople }

public sealed class AdminHomeDto
{
    public ICollection<AdminHomeItemDto> Items { get; set; } = [];
    public AdminHomeDtoHeavyActionRule HeavyActionRule { get; set; }
    public DateTimeOffset ReadAt { get; set; }
}

public sealed class AdminHomeItemDto
{
    public string Kind { get; set; } = "";
    public AdminHomeDtoBlock Block { get; set; }
    public string Permission { get; set; } = "";
    public AdminHomeItemDtoState State { get; set; }
    public bool Attention { get; set; }
    /// <summary>
    /// Count and At are nullable, so an item can carry neither.
    /// </summary>
    public long? Count { get; set; }
    public string Text { get; set; } = "";
    public DateTimeOffset? At { get; set; }
    public string? Refusal { get; set; }
}
