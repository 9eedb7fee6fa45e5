namespace AlteTor.Contracts.Shared;

/// <summary>The locales the backend speaks, by their BCP 47 tags.</summary>
public static class LocaleCodes
{
    public static IReadOnlyList<string> Supported { get; } = ["en", "pt-BR"];
}
