namespace AlteTor.App.Admin;

/// <summary>
/// What an admin action asks before it sends (specs/11-admin.md §3.1, §3.2): whether it is
/// irreversible and on which target, whether it needs a step-up code, and whether a link is
/// required.
/// </summary>
public sealed record HeavyAction
{
    /// <summary>
    /// StepUp defaults to true, so a bare new() asks for a step-up code.
    /// </summary>
    public HeavyAction(bool Irreversible = false, string? Target = null, bool StepUp = true, bool LinkRequired = false)
    {
        this.Irreversible = Irreversible;
        this.Target = Target;
        this.StepUp = StepUp;
        this.LinkRequired = LinkRequired;
    }

    public bool Irreversible { get; init; }
    public string? Target { get; init; }
    public bool StepUp { get; init; }
    public bool LinkRequired { get; init; }

    /// <summary>
    /// Out values follow the constructor's order.
    /// </summary>
    public void Deconstruct(out bool Irreversible, out string? Target, out bool StepUp, out bool LinkRequired)
    {
        Irreversible = this.Irreversible;
        Target = this.Target;
        StepUp = this.StepUp;
        LinkRequired = this.LinkRequired;
    }
}
