using System.Text.Json;
using AlteTor.Core.Logging;
using AlteTor.Update;
using AlteTor.UpdateKit;

namespace AlteTor.App;

/// <summary>
/// The game's side of the installed bootstrapper: the hello that tells it this launch started, the
/// settings it reads at the next start, the release notes it kept beside each version, and what its
/// arguments say about this launch. Without a launch (a run not started by the bootstrapper)
/// every call does nothing.
/// </summary>
public sealed class BootstrapperLink
{
    /// <summary>How long the hello and its answer may take.</summary>
    public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    private const string LogCategory = "bootstrapper";

    private readonly ClientLog _log;
    private readonly IInstallFiles _files;

    /// <param name="launch">The bootstrapper's arguments to this run; null when it did not start it.</param>
    /// <param name="log">Where failures are written; none of them stops the game.</param>
    /// <param name="files">The install's files; null for the disk.</param>
    public BootstrapperLink(GameArguments? launch, ClientLog log, IInstallFiles? files)
    {
        ArgumentNullException.ThrowIfNull(log);
        Launch = launch;
        _log = log;
        _files = files ?? new DiskInstallFiles();
    }

    /// <summary>The bootstrapper's arguments to this run; null when it did not start it.</summary>
    public GameArguments? Launch { get; }

    /// <summary>
    /// Says hello on the pipe the bootstrapper named and waits for its answer, so it counts this
    /// version and driver as started. Never throws: a missing answer is logged.
    /// </summary>
    public async Task SayHelloAsync(string version, string driver)
    {
        if (Launch?.Hello is not { } pipe)
        {
            return;
        }

        try
        {
            var answer = await HelloPipe.SayAsync(pipe, new Hello(version, driver), HelloTimeout, CancellationToken.None);
            if (answer != HelloResponse.Accepted)
            {
                _log.Warning(LogCategory, "The bootstrapper did not answer the hello.");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException)
        {
            _log.Warning(LogCategory, "The hello could not be said.", error);
        }
    }

    /// <summary>
    /// Keeps the player's locale and this run's instance pipe where the bootstrapper reads them. A
    /// null locale leaves none saved.
    /// </summary>
    public void SaveSettings(string? locale, string? instancePipe)
    {
        if (Launch is null)
        {
            return;
        }

        try
        {
            new BootstrapSettings(locale, instancePipe).Save(new InstallLayout(Launch.InstallRoot), _files);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Warning(LogCategory, "The bootstrapper's settings were not saved.", error);
        }
    }

    /// <summary>The release notes kept beside an installed version; null when there are none.</summary>
    public string? NotesOf(string version)
    {
        if (Launch is null || !PackageVersion.IsValid(version))
        {
            return null;
        }

        try
        {
            var path = new InstallLayout(Launch.InstallRoot).Release(version);
            if (!_files.Exists(path))
            {
                return null;
            }
            using var document = JsonDocument.Parse(_files.ReadText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("notes", out var notes)
                && notes.ValueKind == JsonValueKind.String
                && notes.GetString() is { Length: > 0 } text
                ? text
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Warning(LogCategory, $"The release notes of {version} could not be read.", error);
            return null;
        }
    }

    /// <summary>
    /// What this launch's arguments report. An update that never started, after which the
    /// bootstrapper went back to <paramref name="version"/>, is handed to the update level.
    /// </summary>
    public LaunchNews Report(ClientUpdater updates, string version)
    {
        ArgumentNullException.ThrowIfNull(updates);
        if (Launch is null)
        {
            return LaunchNews.None;
        }

        if (Launch.UpdateFailed is { } failed)
        {
            updates.ReportFailedStart(failed);
        }
        if (Launch.Repair is { } repaired)
        {
            _log.Warning(LogCategory, $"Version {repaired} was damaged; the bootstrapper went back to {version}.");
        }

        var updated = Launch.UpdatedFrom is not null ? version : null;
        return new LaunchNews(updated, updated is null ? null : NotesOf(updated), Launch.DriverFallback);
    }
}
