namespace AlteTor.Core.Names;

/// <summary>Which name is checked, since a company's name and its CEO's have different limits.</summary>
public enum NameKind
{
    CompanyName,
    Ceo,
}
