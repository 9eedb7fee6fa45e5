namespace AlteTor.Api.GameData;

/// <summary>A name in both languages the game ships; a missing translation is an empty string.</summary>
public sealed record LocalizedName(string En, string PtBr)
{
    /// <summary>The name in the locale asked for, falling back to the other language when that one is empty.</summary>
    public string In(string locale) =>
        locale == "pt-BR" ? (PtBr.Length > 0 ? PtBr : En) : (En.Length > 0 ? En : PtBr);
}
