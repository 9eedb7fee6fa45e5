namespace AlteTor.Workspace;

/// The layouts kept for one account. Each layout belongs to its own monitor
/// setup, so switching accounts leaves the rest behind (§6.4, SPEC §19.1).
public sealed record AccountLayouts(
    string Account,
    IReadOnlyList<SetupWorkspace> Workspaces,
    IReadOnlyList<NamedLayout> Named,
    WorkspaceSnapshot Last);
