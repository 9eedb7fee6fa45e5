namespace AlteTor.Bootstrap;

/// <summary>Which of <see cref="BootstrapText.Languages"/> the launcher's dialogs speak.</summary>
internal static class BootstrapLanguage
{
	/// <summary>The game's own setting when there is one, else the computer's language, else English.</summary>
	public static string Pick(string? settingsLocale, string? systemLanguage) => settingsLocale ?? systemLanguage ?? "en";

	/// <summary>The texts of that language; a language without its own shows in English.</summary>
	public static BootstrapStrings Strings(string language) =>
		BootstrapText.Languages.TryGetValue(language, out BootstrapStrings? strings) ? strings : BootstrapText.Languages["en"];
}
