using AlteTor.Api.Admin;

namespace AlteTor.Game.Shell.Admin;

/// Picks the PT-BR side of a bilingual backend name when the locale is PT, else
/// the English side.
internal static class BilingualTexts
{
    /// English for any non-PT locale; PT-BR otherwise.
    public static string TextIn(this Bilingual text, ShellContext shell) =>
        shell.Localizer.Locale.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
            ? text.PtBr
            : text.En;
}
