using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>A aparência de cada <see cref="AlertKind"/> — ícone, variação e papel da borda. Um
/// lugar só, para o desenho em vivo e a conferência em texto falarem das cores e dos ícones
/// pelos mesmos nomes: não há cor nem glifo no código do componente (``ux.md`` §8, §2.7).</summary>
internal static class AlertLook
{
    /// <summary>
    /// Info and any kind not listed share the Info look. The other switches fall back the same way,
    /// so an unknown kind stays consistent.
    /// </summary>
    public static StringName Variation(AlertKind kind) => kind switch
    {
        AlertKind.Success => Variations.AlertSuccess,
        AlertKind.Warning => Variations.AlertWarning,
        AlertKind.Error => Variations.AlertError,
        _ => Variations.AlertInfo,
    };

    /// <summary>
    /// The same fallback keeps the icon matching the variation and border role for unlisted kinds.
    /// </summary>
    public static Icon Icon(AlertKind kind) => kind switch
    {
        AlertKind.Success => Theme.Icon.Success,
        AlertKind.Warning => Theme.Icon.Attention,
        AlertKind.Error => Theme.Icon.Error,
        _ => Theme.Icon.Info,
    };

    /// <summary>O papel da cor da borda e da faixa.</summary>
    public static StringName Role(AlertKind kind) => kind switch
    {
        AlertKind.Success => ThemeKeys.Positive,
        AlertKind.Warning => ThemeKeys.Warning,
        AlertKind.Error => ThemeKeys.Negative,
        _ => ThemeKeys.Info,
    };

    /// <summary>O nome do papel de perto, como a conferência em texto o usa como rótulo.</summary>
    public static Msg Name(AlertKind kind) => kind switch
    {
        AlertKind.Success => L.Kit.Alert.Success,
        AlertKind.Warning => L.Kit.Alert.Warning,
        AlertKind.Error => L.Kit.Alert.Error,
        _ => L.Kit.Alert.Info,
    };
}
