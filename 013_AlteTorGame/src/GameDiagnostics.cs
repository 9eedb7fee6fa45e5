using System.Globalization;
using AlteTor.App;
using AlteTor.App.Diagnostics;
using AlteTor.Core.Logging;
using AlteTor.Game.Stage;
using GW = Godot.Window;

namespace AlteTor.Game;

/// <summary>
/// Gathers the report's facts from Godot and this process - the wiring
/// <see cref="DiagnosticsReport.Write"/> is kept free of, so it stays testable
/// without an engine. Monitors are listed in screen order, the one the window
/// is on marked.
/// </summary>
public static class GameDiagnostics
{
    /// <summary>
    /// The whole report text: the facts Godot and this process hold, and the
    /// tail of the session's own log.
    /// </summary>
    public static string Report(AppHost host, GW window, StageHost stage)
    {
        // All three are required; a null throws before any engine query runs.
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(window);

        // The driver info can come back with fewer than two entries, so name and version are read
        // only when both are there; otherwise the report says "driver unknown".
        var driver = Godot.OS.GetVideoAdapterDriverInfo();
        string gpu = string.Join(", ",
            Godot.RenderingServer.GetVideoAdapterName(),
            Godot.RenderingServer.GetVideoAdapterVendor(),
            driver.Length > 1 ? $"driver {driver[0]} {driver[1]}".TrimEnd() : "driver unknown");

        var monitors = new List<string>();
        // Screen indices run from 0 to the count, so the list follows the display server's own
        // order.
        for (int i = 0; i < Godot.DisplayServer.GetScreenCount(); i++)
        {
            var size = Godot.DisplayServer.ScreenGetSize(i);
            double scale = UiScale.OsScale(
                Godot.DisplayServer.GetName(),
                Godot.DisplayServer.ScreenGetScale(i),
                Godot.DisplayServer.ScreenGetDpi(i));
            // Invariant formatting keeps the report the same whatever the user's culture. A scale
            // of 1.25 reads "125%".
            monitors.Add(string.Create(CultureInfo.InvariantCulture,
                $"{size.X}×{size.Y} at {Math.Round(scale * 100)}%{(i == window.CurrentScreen ? " (this window)" : "")}"));
        }

        // StageScale is null when the stage is off, so the report can show that no 3D scale
        // applies. Now is in UTC.
        var facts = new DiagnosticsFacts(
            Version: AppIdentity.Version,
            Channel: AppIdentity.Channel,
            Commit: AppIdentity.Commit,
            BuiltAt: AppIdentity.BuildDate,
            System: $"{Godot.OS.GetName()} {Godot.OS.GetVersion()}, {Godot.Engine.GetArchitectureName()}",
            Graphics: gpu,
            Renderer: Godot.RenderingServer.GetCurrentRenderingMethod() + " on " + Godot.RenderingServer.GetCurrentRenderingDriverName(),
            Tier: host.ThemeOptions.Tier,
            StageScale: stage.Off ? null : stage.Scale3D,
            InterfaceScale: host.ThemeOptions.Scale,
            ContentScale: host.ContentScale,
            Screens: monitors,
            Locale: host.Localizer.Locale,
            Now: DateTimeOffset.UtcNow);

        // Flush so what the sinks have taken is on disk, then attach the
        // ring buffer's recent lines.
        host.Log.Flush();
        return DiagnosticsReport.Write(facts, host.RecentLog.Lines());
    }
}
