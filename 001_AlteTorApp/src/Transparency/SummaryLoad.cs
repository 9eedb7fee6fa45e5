namespace AlteTor.App.Transparency;

/// <summary>The one disclosure, or the phase without it.</summary>
public enum SummaryLoad { Idle, Loading, Ready, Failed }
