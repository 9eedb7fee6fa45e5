using AlteTor.Workspace;

namespace AlteTor.App.Layouts;

/// <summary>The shell remembers the workspace before it last changed, so a mistake can be undone.</summary>
public sealed record LayoutUndo(WorkspaceSnapshot Workspace, WorkspaceSnapshot Last);
