namespace AlteTor.Workspace;

/// <summary>A named layout (docs/41 §6.3): a workspace and whether it also stores the Stage camera.</summary>
public sealed record NamedLayout(string Name, bool Camera, WorkspaceSnapshot Workspace);
