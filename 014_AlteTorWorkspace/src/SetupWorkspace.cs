namespace AlteTor.Workspace;

/// <summary>A hardware setup and the workspace arranged on it (docs/30 §4, docs/49 decision 5).</summary>
public sealed record SetupWorkspace(MonitorSetup Monitors, WorkspaceSnapshot Workspace);
