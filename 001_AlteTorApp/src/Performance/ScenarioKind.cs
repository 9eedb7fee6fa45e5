namespace AlteTor.App.Performance;

/// <summary>The load shape a measurement runs under.</summary>
public enum ScenarioKind { Busy, Zoom, Collapse, Quiet, Watching }
