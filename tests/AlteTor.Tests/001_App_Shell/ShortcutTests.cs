/*
 * Checks the shell's shortcut registry from defaults through saved bindings to chord text. A
 * registry built for one platform answers chord matches and labels. Saved bindings that clash with
 * a chord the platform keeps, or with one a default holds, are dropped and their actions fall back
 * to their default keys. Binding a held chord takes the chord from its holder, and a chord
 * round-trips through its stored text.
 */
using AlteTor.App.Shell;

namespace AlteTor.Tests.App.Shell;

public sealed class ShortcutTests
{
    /// <summary>
    /// With Command set, the label reads Ctrl+W on mac: false and Cmd+W on mac: true, and by
    /// default this chord closes the tab.
    /// </summary>
    private static readonly KeyChord CtrlW = new("W", Command: true);

    [Fact]
    public void Defaults_answer_and_a_saved_binding_that_no_longer_stands_goes_back_to_the_defaults()
    {
        var defaults = ShortcutRegistry.Default(mac: false);
        Assert.Equal(ShellAction.CloseTab, defaults.Match(ShortcutScope.Window, CtrlW));
        Assert.Equal("Ctrl+W", defaults.Label(ShellAction.CloseTab));
        Assert.Empty(defaults.Dropped);

        // A saved set as AppHost hands it over: one binding that still stands, one on a chord the
        // platform keeps, one on a chord another default holds.
        var saved = ShortcutBindings.None
            .With(ShellAction.OpenPalette, ShortcutScope.Window, [new KeyChord("P", Command: true, Shift: true)])
            .With(ShellAction.OpenSettings, ShortcutScope.Window, [new KeyChord("C", Command: true)])
            .With(ShellAction.NextTab, ShortcutScope.Window, [CtrlW]);
        // The saved set is checked as the registry is built, and bindings it refuses are listed in
        // Dropped instead of being thrown.
        var registry = new ShortcutRegistry(mac: false, saved);

        // Dropped is sorted before comparing, so the test does not depend on the order in which
        // the registry reports the two refused bindings.
        Assert.Equal([ShellAction.NextTab, ShellAction.OpenSettings], registry.Dropped.Select(binding => binding.Action).Order());
        // Bindings keeps only the surviving saved entry, and the two dropped actions answer with
        // their default keys, checked next.
        Assert.Equal(ShortcutBindings.None.With(ShellAction.OpenPalette, ShortcutScope.Window, [new KeyChord("P", Command: true, Shift: true)]),
            registry.Bindings);
        Assert.Equal(defaults.Keys(ShellAction.OpenSettings, ShortcutScope.Window), registry.Keys(ShellAction.OpenSettings, ShortcutScope.Window));
        Assert.Equal(defaults.Keys(ShellAction.NextTab, ShortcutScope.Window), registry.Keys(ShellAction.NextTab, ShortcutScope.Window));
        // CloseTab still owns Ctrl+W because the clashing NextTab binding was dropped rather than
        // applied.
        Assert.Equal(ShellAction.CloseTab, registry.Match(ShortcutScope.Window, CtrlW));
    }

    [Fact]
    public void Binding_a_held_chord_takes_it_from_its_holder_and_the_stored_text_parses_back()
    {
        var registry = ShortcutRegistry.Default(mac: true);
        // Check only reports the clash and the default binding that holds the chord; it leaves the
        // registry as it was.
        Assert.Equal(new ShortcutCheck(ShortcutVerdict.Conflict, ShellShortcuts.Defaults[0]),
            registry.Check(ShellAction.NextTab, ShortcutScope.Window, CtrlW));

        // Bind returns a new binding set rather than changing the registry, and a registry built
        // from it drops nothing, so a taken chord is a valid saved state.
        var rebound = new ShortcutRegistry(mac: true, registry.Bind(ShellAction.NextTab, ShortcutScope.Window, CtrlW));
        Assert.Empty(rebound.Dropped);
        Assert.Equal(ShellAction.NextTab, rebound.Match(ShortcutScope.Window, CtrlW));
        // CloseTab has lost its only key to NextTab and is left with none.
        Assert.Empty(rebound.Keys(ShellAction.CloseTab, ShortcutScope.Window));
        Assert.Equal("Cmd+W", rebound.Label(ShellAction.NextTab));

        var chord = new KeyChord("F6", Command: true, Shift: true, Alt: true);
        // A chord with all three modifiers survives ToText and TryParse unchanged, while text that
        // repeats a modifier is refused.
        Assert.True(KeyChord.TryParse(chord.ToText(), out var parsed));
        Assert.Equal(chord, parsed);
        Assert.False(KeyChord.TryParse("Shift+Shift+A", out _));
    }
}
