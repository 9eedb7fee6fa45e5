namespace AlteTor.Core.Names;

/// <summary>Why a name or ticker cannot be used; each has its wire name in <see cref="CompanyNames.WireName"/>.</summary>
public enum NameIssue
{
    TooShort,
    TooLong,
    Characters,
    NoLetter,
    Edges,
    ReservedWord,
    /// <summary>Only the server finds this one.</summary>
    Offensive,
}
