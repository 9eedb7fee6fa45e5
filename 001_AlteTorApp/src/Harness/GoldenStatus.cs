namespace AlteTor.App.Harness;

/// <summary>What one comparison found.</summary>
public enum GoldenStatus { Passed, Failed, Missing, SizeChanged }
