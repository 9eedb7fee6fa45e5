/*
 * Checks SettingsStore writing and reading ClientSettings in a folder, recovery from a damaged
 * file, per-field fallback to defaults, and how launch options lie over saved settings. Each test
 * instance gets its own temporary folder, removed in Dispose.
 */
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("altetor-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Settings_come_back_as_saved_a_damaged_file_is_set_aside_and_launch_options_lie_over_them()
    {
        var chosen = new ClientSettings
        {
            Locale = "en",
            UiScale = 1.25,
            ColorVision = ColorVision.ColorBlindSafe,
            Tier = QualityTier.Low,
            FpsCap = 60,
            PopOutStage = StageSetting.LimitFps,
            Bindings = ShortcutBindings.None.With(ShellAction.OpenPalette, ShortcutScope.Window, [new KeyChord("P", Command: true, Shift: true)]),
        };
        new SettingsStore(_folder, TimeProvider.System).Save(chosen);
        // A fresh store reads what another saved, so the value really crosses the file.
        var store = new SettingsStore(_folder, TimeProvider.System);
        Assert.Equal(chosen, store.Load());
        Assert.False(store.Recovered);

        var damaged = Directory.CreateTempSubdirectory("altetor-settings-").FullName;
        try
        {
            // Truncated JSON: the whole file falls back to defaults, Recovered is set, and the
            // file is renamed aside with a corrupt- suffix.
            File.WriteAllText(Path.Combine(damaged, "settings.v1.json"), "{\"schemaVersion\": 1, \"uiScale\": ");
            var recovering = new SettingsStore(damaged, TimeProvider.System);
            Assert.Equal(new ClientSettings(), recovering.Load());
            Assert.True(recovering.Recovered);
            Assert.Single(Directory.GetFiles(damaged, "settings.v1.json.corrupt-*"));
        }
        finally
        {
            Directory.Delete(damaged, recursive: true);
        }

        var launched = chosen.Launched(LaunchOptions.Parse(["--scale=150", "--quality=high", "--reduce-motion"], developmentBuild: true));
        // --scale=150 becomes 1.5, with high tier and reduced motion; the other fields keep their
        // saved values.
        Assert.Equal(chosen with { UiScale = 1.5, Tier = QualityTier.High, ReducedMotion = true }, launched);
        // An unknown section restores nothing and returns the same instance.
        Assert.Same(chosen, chosen.Restore("nothing-such"));
        // After restoring the accessibility section, it reads as default.
        Assert.True(launched.Restore("accessibility").IsDefault("accessibility"));
    }

    [Fact]
    public void One_bad_field_takes_its_default_and_keeps_the_rest()
    {
        File.WriteAllText(Path.Combine(_folder, "settings.v1.json"), """
            {"schemaVersion": 1, "locale": "en", "uiScale": 1.3, "fpsCap": 60.5, "tier": "software", "vsync": false,
             "bindings": [{"action": "nextTab", "context": "window", "keys": ["Command+Alt+N", "Hyper+N"]}]}
            """);
        var read = new SettingsStore(_folder, TimeProvider.System).Load();
        // The scale, fpsCap, tier and bindings each fall back to their defaults, while locale and
        // vsync are kept.
        Assert.Equal(new ClientSettings { Locale = "en", Vsync = false }, read);
    }
}
