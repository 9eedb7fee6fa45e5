using Godot;
using AlteTor.App.Roadmap;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Api.Site;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// What is being built — public, so worth reading without signing in.
/// We read it once, the first time the panel opens, and it stays on
/// screen whichever company we are looking at: the roadmap is about the
/// software, and a second client has not changed that.
/// </summary>
public partial class RoadmapPanel : PanelView
{
    /// <summary>
    /// Optional. Left unset, the panel brings up its own reader when it
    /// mounts — for a panel placed in the scene, or one opened from some
    /// other desk.
    /// </summary>
    public RoadmapReader? Reader { get; init; }

    /// <summary>Where each phase's container sits, by code.</summary>
    public Dictionary<string, VBoxContainer> Phases { get; } = new(StringComparer.Ordinal);

    /// <summary>Each phase's expand-and-collapse control, by phase code.</summary>
    public Dictionary<string, KitButton> Folds { get; } = new(StringComparer.Ordinal);

    private RoadmapReader _reader = null!;
    private VBoxContainer _content = null!;
    private Effect? _follow;

    /// <summary>What already stands in the body, if anything does.</summary>
    private RoadmapReading? _shown;

    /// <summary>Did this panel start opening the roadmap itself.</summary>
    private bool _read;

    /// <summary>The standing notice, when the roadmap has not shown.</summary>
    public EmptyState? State { get; private set; }

    protected override void Compose()
    {
        _reader = Reader ?? Shell.Host.Roadmap;

        _content = new VBoxContainer
        {
            Name = "Roadmap",
            ThemeTypeVariation = Variations.GapMd,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass
        };

        Body.AddChild(_content);

        // TreeEntered can fire again after the panel leaves and returns, so each entry makes a
        // fresh effect, while _read keeps the roadmap to a single opening per panel.
        TreeEntered += () =>
        {
            _follow = Shell.Host.Reactor.Effect(Sync);

            if (!_read)
            {
                _read = true;
                // The task is dropped on purpose: the outcome arrives through _reader.View, which
                // the effect follows into Sync.
                _ = _reader.OpenAsync();
            }
        };

        TreeExiting += () =>
        {
            // Disposed on exit so Sync never rebuilds a panel that is out of the tree; the next
            // entry makes a new effect.
            _follow?.Dispose();
            _follow = null;
        };
    }

    private void Sync()
    {
        var reading = _reader.View.Value;

        // The same reading object means nothing new to show. Rebuilding anyway would throw away
        // every phase's fold state.
        if (ReferenceEquals(reading, _shown))
        {
            return;
        }

        _shown = reading;

        // RemoveChild first, because QueueFree only frees at frame end and the old nodes would
        // otherwise sit beside the new ones until then.
        foreach (var child in _content.GetChildren())
        {
            _content.RemoveChild(child);
            child.QueueFree();
        }

        // Cleared along with the children so State, Phases and Folds never point at freed nodes.
        State = null;
        Phases.Clear();
        Folds.Clear();

        switch (reading.Load)
        {
            // Idle also shows the spinner, since the read starts as soon as the panel enters the
            // tree.
            case RoadmapLoad.Idle:
            case RoadmapLoad.Loading:
                _content.AddChild(new KitSpinner { Name = "Loading" });

                break;
            case RoadmapLoad.Empty:
                State = new EmptyState();
                State.Build(Shell, Icon.List, () => L.Panels.Roadmap.EmptyTitle, () => L.Panels.Roadmap.EmptyBody);
                _content.AddChild(State);

                break;
            case RoadmapLoad.Failed:
                // Copied out before the closure so the message stays tied to the reading this
                // notice was built for.
                var code = reading.Error?.Code ?? string.Empty;
                State = new EmptyState();
                State.Build(Shell, Icon.Error, () => L.Panels.Roadmap.FailedTitle,
                    () => L.Errors.ForCode(code), () => L.Panels.Roadmap.Retry,
                    () =>
                    {
                        // Retry reopens the reader; the next reading reaches Sync, which replaces
                        // this notice.
                        _ = _reader.OpenAsync();
                    });
                _content.AddChild(State);

                break;
            default:
                // Every other load state means a loaded roadmap, so Roadmap is taken as present
                // here.
                ShowRoadmap(reading.Roadmap!);

                break;
        }
    }

    private void ShowRoadmap(PublicRoadmap roadmap)
    {
        if (roadmap.UpdatedAt is { } updatedAt)
        {
            var updated = KitText.Make(TextStyle.Body, () => (UiText)L.Panels.Roadmap.Updated(updatedAt));
            updated.Name = "Updated";
            updated.ThemeTypeVariation = Variations.TextHint;
            _content.AddChild(updated);
        }

        foreach (var phase in roadmap.Phases)
        {
            _content.AddChild(Phase(phase));
        }
    }

    /* One phase's header, its prose, and its items — which fold away all at
     * once, because an item without its phase reads as the wrong shape. */

    private VBoxContainer Phase(Api.Admin.RoadmapPhaseInfo phase)
    {
        var container = new VBoxContainer
        {
            Name = $"Phase {phase.Code}",
            ThemeTypeVariation = Variations.GapXs,
            MouseFilter = Control.MouseFilterEnum.Pass
        };

        // Keyed by code, so a repeated code replaces the earlier entry while both containers stay
        // on screen.
        Phases[phase.Code] = container;

        // Text runs inside the lambda, so the heading follows a change of locale without a
        // rebuild.
        var heading = KitText.Make(TextStyle.Heading, () => (UiText)L.Panels.Roadmap.Phase(phase.Code, Text(phase.Title)), wrap: true);
        heading.Name = "Heading";
        container.AddChild(heading);

        var status = KitText.Make(TextStyle.Caption, () => (UiText)RoadmapTexts.Status(phase.Status));
        status.Name = "Status";
        container.AddChild(status);

        var summary = KitText.Make(TextStyle.Body, () => UiText.Verbatim(Text(phase.Summary)), wrap: true);
        summary.Name = "Summary";
        container.AddChild(summary);

        // Items are built even when folded, so folding only flips visibility.
        var items = new VBoxContainer
        {
            Name = "Items",
            ThemeTypeVariation = Variations.GapSm,
            MouseFilter = Control.MouseFilterEnum.Pass,
            Visible = !RoadmapTexts.StartsFolded(phase)
        };

        foreach (var item in phase.Items)
        {
            items.AddChild(Item(item));
        }

        // A phase without items gets no fold button, and so no entry in Folds.
        if (phase.Items.Count > 0)
        {
            // Visibility is read on every call. A folded phase with 3 items reads ShowItems(3);
            // once opened, it reads HideItems.
            var label = () => (UiText)(items.Visible ? L.Panels.Roadmap.HideItems : L.Panels.Roadmap.ShowItems(phase.Items.Count));
            var fold = new KitButton(ButtonKind.Ghost, label) { Name = "Fold", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            fold.Pressed += () =>
            {
                items.Visible = !items.Visible;
                // The same lambda is set again so the button evaluates it against the new
                // visibility.
                fold.Label = label;
            };
            Folds[phase.Code] = fold;
            container.AddChild(fold);
        }

        // Added after the fold, so the button sits between the summary and the items it controls.
        container.AddChild(items);

        return container;
    }

    private VBoxContainer Item(Api.Admin.RoadmapItemInfo item)
    {
        var container = new VBoxContainer
        {
            Name = $"Item {item.Id}",
            ThemeTypeVariation = Variations.GapHair,
            MouseFilter = Control.MouseFilterEnum.Pass
        };

        var title = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(Text(item.Title)), wrap: true);
        title.Name = "Title";
        container.AddChild(title);

        var meta = KitText.Make(TextStyle.Body, () => (UiText)L.Panels.Roadmap.ItemMeta(Shell.Text(RoadmapTexts.Status(item.Status)), Shell.Text(RoadmapTexts.Area(item.Area))));
        meta.Name = "Meta";
        meta.ThemeTypeVariation = Variations.TextHint;
        container.AddChild(meta);

        // Checked once at build time. A locale change does not add or remove the description, even
        // if the blankness differs between languages.
        if (!string.IsNullOrWhiteSpace(Text(item.Description)))
        {
            var description = KitText.Make(TextStyle.Body, () => UiText.Verbatim(Text(item.Description)), wrap: true);
            description.Name = "Description";
            container.AddChild(description);
        }

        return container;
    }

    /// <summary>Whichever of the two languages the bundle keeps.</summary>
    private string Text(Api.Admin.Bilingual text) => RoadmapTexts.In(text, Shell.Localizer.Locale);
}
