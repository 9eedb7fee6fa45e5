namespace AlteTor.Contracts.Design;

/// <summary>One colour token: sRGB channels 0–255 and the opacity the design states for it, 0..1.</summary>
public readonly record struct TokenColor(byte R, byte G, byte B, double A = 1);
