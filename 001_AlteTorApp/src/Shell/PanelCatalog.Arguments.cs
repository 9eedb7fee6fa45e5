using AlteTor.Workspace;

namespace AlteTor.App.Shell;

public static partial class PanelCatalog
{
    /// <summary>
    /// Whether a known kind parses the address's arguments: a body or system page takes
    /// its one code, a settings page one of the <see cref="SettingsSections"/>, a feedback page its
    /// id, and the catalog either nothing or one entry's kind and id. Every other kind takes none.
    /// </summary>
    private static bool HasArguments(PanelAddress address) => address.Type switch
    {
        Body or System => address.Args is [{ Length: > 0 }],
        Settings => address.Args is [var section] && SettingsSections.All.Contains(section),
        Feedback => address.Args is [var id] && Guid.TryParseExact(id, "D", out _),
        Catalog => address.Args.Count == 0 || address.Args.Count == 2 && CatalogKindOf(address.Args[0]) is not null,
        _ => address.Args.Count == 0,
    };
}
