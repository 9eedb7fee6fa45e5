namespace AlteTor.Contracts.Api;

/// <summary>A text in both languages the game ships.</summary>
public sealed class LocalizedTextDto
{
    public string En { get; set; } = "";
    public string PtBR { get; set; } = "";
}
