using AlteTor.Workspace;

namespace AlteTor.App.Layouts;

// A window the shell moved because the monitor set changed.
public sealed record WindowMove(WindowId Id, ScreenRect Bounds);
