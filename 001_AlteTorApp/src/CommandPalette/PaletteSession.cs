using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.CommandPalette;

/// <summary>
/// The searching half of the palette: the entries are built once, at construction, and each
/// query ranks them against the player's text.
/// </summary>
public sealed class PaletteSession
{
    /// <summary>The most matches one query shows.</summary>
    public const int Limit = 50;

    private readonly WindowLayout _layout;
    private readonly Localizer _localizer;
    private readonly PaletteRecency _recency;
    private readonly IPaletteCommands _commands;
    private readonly PaletteIndex<PaletteEntry> _index;

    public PaletteSession(WindowLayout layout, Localizer localizer, PaletteRecency recency,
                          IPaletteCommands commands, bool staff = false)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(recency);
        ArgumentNullException.ThrowIfNull(commands);

        _layout = layout;
        _localizer = localizer;
        _recency = recency;
        _commands = commands;
        // Built once per session, so a change to the layout after construction is not searched
        // until a new session is made.
        Entries = PaletteSources.Of(layout, staff);
        _index = new PaletteIndex<PaletteEntry>(Entries, Names);
    }

    public IReadOnlyList<PaletteEntry> Entries { get; }

    public PaletteResults Search(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Trimming makes a whitespace-only query behave like an empty one, so it gets the
        // suggestions.
        var text = query.Trim();
        if (text.Length == 0) return new PaletteResults(Suggestions());

        // A path is an answer of its own: one row that opens it, or says why it cannot.
        if (LooksLikeAnAddress(text))
            return new PaletteResults([Row(AddressEntry(text), highlights: [], PaletteGroup.Results)]);

        // Recently used entries are lifted by their recency boost; at most Limit rows come back.
        var rows = _index
            .Search(text, Limit, entry => _recency.Boost(entry.Key))
            .Select(hit => Row(hit.Item, hit.Highlights, PaletteGroup.Results))
            .ToList();

        return rows.Count > 0
            ? new PaletteResults(rows)
            : new PaletteResults(rows, Empty: L.Palette.Empty.Title(text), EmptyHint: L.Palette.Empty.Hint);
    }

    /// <summary>
    /// Apply a row. Returns false for a disabled one, which keeps the overlay open so the
    /// reason under the row can be read rather than vanishing with it.
    ///
    /// <paramref name="opening"/> picks where a panel lands when chosen from search, and defaults
    /// to <see cref="PaletteOpening.Here"/>.
    /// </summary>
    public bool Choose(PaletteRow row, PaletteOpening opening = PaletteOpening.Here)
    {
        ArgumentNullException.ThrowIfNull(row);
        var entry = row.Entry;
        // This returns before anything is recorded, so a disabled row never enters the recency
        // list.
        if (!entry.Enabled) return false;

        switch (entry.Target)
        {
            case PaletteTarget.Open(var address):
                OpenPanel(address, opening);
                break;
            case PaletteTarget.Focus(var tab, var address):
                // Here, or a settings page, activates the open tab; otherwise the panel opens
                // beside what is up.
                if (opening == PaletteOpening.Here || PanelCatalog.IsSettings(address))
                    _layout.Activate(tab);
                else
                    OpenElsewhere(address, opening);
                break;
            // This must stay above the general Run case, which would otherwise take this action.
            case PaletteTarget.Run(ShellAction.RecentTab):
                FocusTab(_layout.RecentTabs[1]);
                break;
            case PaletteTarget.Run(var action):
                _commands.Run(action);
                break;
            case PaletteTarget.Setting(var section, var control):
                _commands.ShowSetting(section, control);
                break;
            case PaletteTarget.Site(var page):
                _commands.OpenSite(page);
                break;
            case PaletteTarget.Layout(var preset):
                _commands.ApplyPreset(preset);
                break;
            case PaletteTarget.Nothing:
                break;
        }

        // An address is the question rather than a place, so nothing is recorded for it.
        var remembered = entry.Kind is not PaletteKind.Address;
        // Recency is keyed by Key, so Suggestions can only bring an entry back if its Key stays
        // the same across sessions.
        if (remembered) _recency.Use(entry.Key);
        return true;
    }

    /// <summary>The settings pages answer to their one instance and open on their section;
    /// any other panel opens here, or beside what is up when the player chose elsewhere.</summary>
    private void OpenPanel(PanelAddress address, PaletteOpening opening)
    {
        if (PanelCatalog.IsSettings(address))
        {
            // Relies on a settings address carrying its section as the first argument; the opening
            // choice is ignored here.
            _commands.ShowSetting(address.Args[0], control: null);
            return;
        }
        if (opening is not PaletteOpening.Here)
        {
            OpenElsewhere(address, opening);
            return;
        }

        _layout.Open(address);
    }

    /// <summary>Open beside what is up — and, for a window of its own, move the tab there.</summary>
    private void OpenElsewhere(PanelAddress address, PaletteOpening opening)
    {
        var tab = _layout.OpenBeside(address);
        // Only NewWindow moves the tab; any other non-Here choice leaves it beside the current
        // panel.
        if (opening is PaletteOpening.NewWindow) _commands.MoveToNewWindow(tab);
    }

    private void FocusTab(PanelId id)
    {
        _layout.Activate(id);
        // A tab outside any group is activated without moving group focus.
        if (_layout.GroupOf(id) is { } group) _layout.FocusGroup(group.Id);
    }

    /// <summary>The empty-search list: the recent keys first, then the common ones. Only what
    /// resolves is kept; a key is never shown twice.</summary>
    private List<PaletteRow> Suggestions()
    {
        var byKey = new Dictionary<string, PaletteEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first entry when two share a key, so a later duplicate is never
        // suggested.
        foreach (var entry in Entries) byKey.TryAdd(entry.Key, entry);

        var rows = new List<PaletteRow>();
        var shown = new HashSet<string>(StringComparer.Ordinal);

        // Recent keys that no longer resolve, for example one from a staff session, are skipped.
        // The shown set stops a common key that is also recent from appearing twice.
        foreach (var key in _recency.Keys)
            if (byKey.TryGetValue(key, out var entry) && shown.Add(key))
                rows.Add(Row(entry, highlights: [], PaletteGroup.Recent));

        foreach (var key in PaletteSources.Common)
            if (byKey.TryGetValue(key, out var entry) && shown.Add(key))
                rows.Add(Row(entry, highlights: [], PaletteGroup.Common));

        return rows;
    }

    /// <summary>Something with no whitespace that points somewhere: a slash, a query. A failed
    /// parse is reported as a row rather than swallowed into another search.</summary>
    private static bool LooksLikeAnAddress(string text) =>
        !text.Any(char.IsWhiteSpace) && (text.Contains('/') || text.Contains('?'));

    private static PaletteEntry AddressEntry(string text)
    {
        // On success the key is built from the parsed address rather than the typed text, so two
        // spellings of one address share a key.
        if (!PanelAddress.TryParse(text, out var address))
            return new PaletteEntry(
                       $"address:{text}", PaletteKind.Address, L.Palette.Address.Invalid(text),
                       new PaletteTarget.Nothing())
                   { Unavailable = L.Palette.Address.Example };

        var kind = PanelCatalog.KindOf(address);
        return new PaletteEntry($"address:{address}", PaletteKind.Address,
                                PanelCatalog.Title(address),
                                new PaletteTarget.Open(address))
        {
            Icon = kind.Icon,
            Context = L.Palette.Kind.Address,
            Detail = address.ToString(),
            Unavailable = kind.Available ? null : L.Palette.Address.Unknown,
        };
    }

    private PaletteRow Row(PaletteEntry entry, IReadOnlyList<int> highlights, PaletteGroup group) =>
        new(entry, _localizer.Text(entry.Title), highlights, group);

    /// <summary>A name is wherever the player might have it: the active language — fallback
    /// included — plus every other shipped one. The detail line appends last when there is
    /// one.</summary>
    private IReadOnlyList<string> Names(PaletteEntry entry)
    {
        // Kept first and worked out as Row does, so this is the same string as the row's Title,
        // whose indexes Highlights holds.
        var names = new List<string> { _localizer.Text(entry.Title) };
        foreach (var language in _localizer.Shipped)
            names.Add(_localizer.Text(entry.Title, language.Tag));
        // The detail line goes last, so a match on it gives no title highlights.
        if (entry.Detail is { } detail) names.Add(detail);
        return names;
    }
}
