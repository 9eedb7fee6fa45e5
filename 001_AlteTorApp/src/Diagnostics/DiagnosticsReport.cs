using System.Globalization;
using System.Text;
using AlteTor.Localization;

namespace AlteTor.App.Diagnostics;

/// <summary>The report the player copies: what this build is and how its machine is set up.</summary>
public sealed record DiagnosticsFacts(
    string Version,
    BuildChannel Channel,
    string Commit,
    string BuiltAt,
    string System,
    string Graphics,
    string Renderer,
    Stage.QualityTier Tier,
    double? StageScale,
    double InterfaceScale,
    double ContentScale,
    IReadOnlyList<string> Screens,
    string Locale,
    DateTimeOffset Now);

public static class DiagnosticsReport
{
    /// <summary>The "about" line: version, channel, commit and build time.</summary>
    public static string VersionLine(string version, BuildChannel channel, string commit, string builtAt)
    {
        var label = channel.ToString().ToLowerInvariant();
        // Without a commit the build time is left out even when known. Example: Beta, "abc123" and
        // an empty build time give "(beta, commit abc123)".
        var tail = commit.Length == 0
            ? label + ", no commit"
            : builtAt.Length == 0
                ? label + ", commit " + commit
                : $"{label}, commit {commit}, built {builtAt}";
        return $"AlteTor {version} ({tail})";
    }

    /// <summary>
    /// The build time as its own localized line, or the unknown-date line when the time
    /// cannot be read.
    /// </summary>
    public static Msg BuildDate(string builtAt) => DateTimeOffset.TryParse(builtAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        ? L.Panels.Settings.AboutGame.BuiltOn(at)
        : L.Panels.Settings.AboutGame.BuiltUnknown;

    /// <summary>The line-oriented text the copy button puts on the clipboard, verbatim.</summary>
    public static string Write(DiagnosticsFacts facts, IReadOnlyList<string> logLines)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(logLines);
        // Invariant culture, so numbers read the same for every player. For example 1.25 is
        // written as "1.25", not "1,25".
        var c = CultureInfo.InvariantCulture;
        // Every line ends in '\n', not Environment.NewLine, so the copied text is the same on
        // every system.
        var text = new StringBuilder()
            .Append(VersionLine(facts.Version, facts.Channel, facts.Commit, facts.BuiltAt)).Append('\n')
            .Append(c, $"Copied at {facts.Now.UtcDateTime:yyyy-MM-dd'T'HH:mm:ss'Z'}\n")
            .Append(c, $"System: {facts.System}\n")
            .Append(c, $"Graphics: {facts.Graphics}\n")
            .Append(c, $"Renderer: {facts.Renderer}\n")
            .Append(c, $"Quality: {facts.Tier.ToString().ToLowerInvariant()}, {(facts.StageScale is { } scale ? $"stage 3D scale {scale:0.##}" : "stage off")}\n")
            .Append(c, $"Interface scale: {Math.Round(facts.InterfaceScale * 100)}% (content scale {facts.ContentScale:0.##})\n")
            .Append(c, $"Screens: {string.Join("; ", facts.Screens)}\n")
            .Append(c, $"Language: {facts.Locale}\n")
            .Append(c, $"\nLast {logLines.Count} log lines:\n");
        // Log lines are copied as they are. The count in the header is the number of lines passed
        // in.
        foreach (var line in logLines)
        {
            text.Append(line).Append('\n');
        }

        return text.ToString();
    }
}
