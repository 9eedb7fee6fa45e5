namespace AlteTor.App.Performance;

/// <summary>The footprint of the process measured in the way the product is judged.</summary>
public readonly record struct MemoryReading(double StaticMb, double ManagedMb, double PrivateMb);
