namespace AlteTor.Bootstrap;

/// <summary>The bootstrap is a native executable: .NET carries no Portuguese for MessageBox, while every
/// other window of the game is translated locally in Godot. So the dialog texts live here, as data.
/// Keys are the game's own (Settings.Locale): a language without its own key shows in English — never a placeholder.</summary>
internal static class BootstrapText
{
	/// <summary>
	/// Ordinal keys match only with the exact case and region, so "pt-br" or a bare "pt" finds no
	/// entry here. The records are positional: every entry must give all nine texts in the
	/// constructor's order, because two swapped texts still compile.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, BootstrapStrings> Languages = new Dictionary<string, BootstrapStrings>(StringComparer.Ordinal)
	{
		["en"] = new("AlteTor is still open. Close the game to finish the update.",
			"Keep waiting for the game to close?", "Keep waiting", "Update later",
			"The installation is damaged: a game file is missing or was changed. An antivirus may have quarantined it. Download the game again from the site. If this happens again, add the game folder to the exceptions of your antivirus.",
			"AlteTor could not start on this computer with any of its graphics drivers. Updating the graphics driver may help, or download the game again from the site.",
			"Open the download page?", "Open download page", "Close"),
		["pt-BR"] = new("O AlteTor ainda está aberto. Feche o jogo para terminar a atualização.",
			"Continuar esperando o jogo fechar?", "Continuar esperando", "Atualizar depois",
			"A instalação está danificada: falta um arquivo do jogo, ou ele foi alterado. Um antivírus pode tê-lo colocado em quarentena. Baixe o jogo de novo pelo site. Se acontecer outra vez, adicione a pasta do jogo às exceções do seu antivírus.",
			"O AlteTor não conseguiu abrir neste computador com nenhum dos seus drivers gráficos. Atualizar o driver de vídeo pode ajudar; ou baixe o jogo de novo pelo site.",
			"Abrir a página de download?", "Abrir a página de download", "Fechar"),
	};
}
