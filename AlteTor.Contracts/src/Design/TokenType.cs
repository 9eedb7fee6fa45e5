namespace AlteTor.Contracts.Design;

/// <summary>One text token: its size in logical pixels, its weight, and whether it is set in the monospace face.</summary>
public readonly record struct TokenType(int Size, int Weight, bool Mono = false);
