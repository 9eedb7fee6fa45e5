using AlteTor.App.Kit;
using AlteTor.Game.Theme;
using AlteTor.Workspace;

namespace AlteTor.Game.Kit;

/// <summary>
/// Gives the control it is a child of a tooltip: reports hover, pointer and presses to the overlay's tooltip host.
/// </summary>
public partial class TooltipSource : Godot.Node
{
    public static readonly Godot.StringName NodeName = "KitTooltip";

    /// <summary>
    /// Where a manager finds its tooltip from the control it manages.
    /// </summary>
    public static readonly Godot.NodePath PathFromControl = new(NodeName);

    private Godot.Control? _control;
    private KitOverlay? _overlay;

    public TooltipSource()
    {
        // The fixed name is what PathFromControl looks for, so a manager finds it as a direct
        // child of its control.
        Name = NodeName;
        Shell.NodeBindings.Bind(this, Attach, Detach);
        KitBindings.BindLocale(this, _ => Refresh());
    }

    /// <summary>What it says — resolved <i>now</i>, so a changed text does not go stale.</summary>
    public Func<UiText>? Text { get; set; }

    /// <summary>The control it is attached to — what locates the tooltip, and what may not yet have been,
    /// because wiring runs before the tree does.</summary>
    public Godot.Control Control => _control is { } control ? control : throw new InvalidOperationException("Not attached yet.");

    /// <summary>What it reads <i>now</i> — <c>null</c> where it says nothing.</summary>
    public string? Current(Localization.Localizer localizer) => Text?.Invoke() is { IsEmpty: false } text ? text.Resolve(localizer) : null;

    /// <summary>The tooltip host of the overlay its control belongs to, found once and kept.</summary>
    private TooltipHost Host => (_overlay ??= KitOverlay.Of(Control)).Tooltips;

    /// <summary>
    /// Joins the control the moment it is in the tree.
    /// </summary>
    private void Attach()
    {
        // The parent is taken as a Control, so this node must sit directly under one.
        _control = GetParent<Godot.Control>();
        _control.MouseEntered += Entered;
        _control.MouseExited += Exited;
        _control.GuiInput += Input;
    }

    /// <summary>
    /// Leaves the control when it leaves the tree, and tells the host it is no longer hovered.
    /// </summary>
    private void Detach()
    {
        if (_control is not null)
        {
            // Every detach unhooks the handlers, so a re-attach hooks each one once, not twice.
            _control.MouseEntered -= Entered;
            _control.MouseExited -= Exited;
            _control.GuiInput -= Input;

            ((_overlay ?? KitOverlay.Find(_control)) as KitOverlay)?.Tooltips.Left(this);
        }
        _overlay = null;   // a re-attach to another overlay must not find this one
    }

    /// <summary>Called where the text moves — a tab that relabels, a locale swapped — so the
    /// accessible name and the tooltip do not keep answering with what a state change replaced.</summary>
    public void Refresh()
    {
        if (_control is null || !IsInsideTree()) return;                // not wired yet
        // An empty string, not null, clears the accessible description when there is no text.
        _control.AccessibilityDescription = Current(AppHost.Of(this).Localizer) ?? "";
        ((_overlay ?? KitOverlay.Find(_control)) as KitOverlay)?.Tooltips.Refresh(this);
    }

    private void Entered() => Host.Hover(this);
    private void Exited() => Host.Left(this);
    private void Input(Godot.InputEvent input)
    {
        // Motion positions are local to the control. The global transform puts the pointer in the
        // same space as the global rect that placement uses.
        if (input is Godot.InputEventMouseMotion motion) Host.PointerAt(Control.GetGlobalTransform() * motion.Position);
        else if (input is Godot.InputEventMouseButton { Pressed: true }) Host.Pressed();
    }
}

/// <summary>
/// The overlay's tooltip machinery — owns the one plate, decides what it shows.
/// </summary>
/// <remarks>
/// When a hover turns into a shown tooltip is up to its timing; this polls that every frame and places the plate.
/// </remarks>
public sealed class TooltipHost
{
    private readonly KitOverlay _overlay;
    private readonly Godot.Control _layer;
    private readonly TooltipTiming _timing;
    private readonly Godot.PanelContainer _plate;
    private readonly Godot.Label _label;
    private TooltipSource? _hovered;
    private TooltipSource? _pinned;
    private TooltipSource? _shown;
    private string? _shownText;
    private Godot.Vector2 _pointer;

    internal TooltipHost(KitOverlay overlay, Godot.Control layer)
    {
        _overlay = overlay;
        _layer = layer;
        _timing = new(System.TimeProvider.System);
        // The plate ignores the mouse, so it never takes pointer events from the control under it.
        _plate = new Godot.PanelContainer { Name = "Tooltip", ThemeTypeVariation = Variations.PanelPlate, MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Visible = false };
        _label = new Godot.Label { ThemeTypeVariation = Variations.TextTooltip, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        _plate.AddChild(_label);
        layer.AddChild(_plate);
        // Bound to the layer, so the per-frame poll is unhooked when the layer leaves the tree.
        Shell.NodeBindings.Bind(layer, () => layer.GetTree().ProcessFrame += Poll, () => layer.GetTree().ProcessFrame -= Poll);
    }

    /// <summary>What is on screen now — <c>null</c> where nothing is.</summary>
    public Godot.Control? Shown => _plate.Visible ? _plate : null;

    /// <summary>The words of it, for a test to assert wording rather than a rectangle.</summary>
    public string? ShownText => _plate.Visible ? _shownText : null;

    /// <summary>Where the pointer is, for placement.</summary>
    public void PointerAt(Godot.Vector2 at) => _pointer = at;

    /// <summary>
    /// No poll here. The timing decides when a hover becomes a shown tooltip, and the per-frame
    /// poll picks that up.
    /// </summary>
    public void Hover(TooltipSource source) { _hovered = source; _timing.Hover(source); }
    /// <summary>
    /// Only the source still hovered may end the hover, so a late exit from the previous control
    /// cannot cancel the one entered since. Polling now takes the plate down without waiting a
    /// frame.
    /// </summary>
    public void Left(TooltipSource source) { if (ReferenceEquals(_hovered, source)) { _hovered = null; _timing.Hover(null); Poll(); } }
    public void Pressed() { _timing.Pressed(); Poll(); }

    /// <summary>Pins <paramref name="source"/> open — its own words at its own place.</summary>
    public void Pin(TooltipSource source, Godot.Vector2 at)
    {
        _pinned = source;
        _pointer = at;
        Poll();
    }

    /// <summary>Where a source's text changes while it is shown, so the words do not stop being true.</summary>
    public void Refresh(TooltipSource source) { if (ReferenceEquals(_shown, source)) Place(source); }

    /// <summary>Takes down whatever is shown.</summary>
    public void Hide()
    {
        // Cut the timing short only where a hover is in flight; where nothing was hovering it is left as it stands.
        if (_hovered is not null) _timing.Pressed();
        _pinned = null;
        Place(null);
    }

    /// <summary>
    /// Drives the timing from the hover the control itself reported, and shows what it answers — or what is pinned.
    /// </summary>
    private void Poll()
    {
        _timing.Hover(_hovered);
        // A pin outranks the hover, and anything the timing shows that is not a source counts as
        // nothing.
        Show(_pinned ?? _timing.Shown as TooltipSource);
    }

    private void Show(TooltipSource? source)
    {
        if (source is not null && (!Godot.GodotObject.IsInstanceValid(source) || !source.IsInsideTree())) source = null;   // freed, or caught mid-free
        // It is laid out only when the source changes, so the per-frame poll does not measure
        // again. Text changes come through Refresh.
        if (!ReferenceEquals(source, _shown)) Place(source);
    }

    private void Place(TooltipSource? source)
    {
        _shown = source;
        var text = source?.Current(AppHost.Of(source).Localizer);
        _shownText = text;
        // _shown is kept even when the text is empty, so a later Refresh for this source can still
        // bring the plate up.
        if (source is null || text is null) { _plate.Visible = false; return; }

        var font = _label.GetThemeFont(ThemeItems.Font);
        var size = _label.GetThemeFontSize(ThemeItems.FontSize);

        // The plate is capped at 360 including its padding, so the text is measured at what the label actually wraps at.
        var panel = _plate.GetThemeStylebox(ThemeItems.Panel);
        // One pixel of slack, so text measured to fit on one line is not broken by rounding. With
        // a panel minimum width of 24, long text wraps at 336.
        var width = Godot.Mathf.Min(font.GetStringSize(text, fontSize: size).X + 1, 360 - panel.GetMinimumSize().X);
        using var paragraph = new Godot.TextParagraph { Width = width, BreakFlags = Godot.TextServer.LineBreakFlag.Mandatory | Godot.TextServer.LineBreakFlag.WordBound | Godot.TextServer.LineBreakFlag.Adaptive };
        paragraph.AddString(text, font, size);

        // The lines are read back from the ranges the paragraph broke them at, trimmed, so the label shows exactly the measured lines.
        int count = paragraph.GetLineCount();
        var lines = new string[count];
        for (int line = 0; line < count; line++)
        {
            var range = paragraph.GetLineRange(line);
            // The end is clamped to the text length, and Trim drops the spaces a break leaves at
            // either end of a line.
            lines[line] = text[range.X..Godot.Mathf.Min(range.Y, text.Length)].Trim();
        }
        _label.Text = string.Join('\n', lines);

        _plate.Size = Godot.Vector2.Zero;                                               // so it shrinks again where it may, and is measured again
        var min = _plate.GetCombinedMinimumSize();
        var anchor = source.Control.GetGlobalRect();
        var at = PopupPlacement.Tooltip(new(anchor.Position.X, anchor.Position.Y, anchor.Size.X, anchor.Size.Y),
                                        new(_pointer.X, _pointer.Y), new(min.X, min.Y), _overlay.Bounds);
        _plate.Position = new((float)at.X, (float)at.Y);
        _plate.Size = min;                                                              // the size the placement reserved is the size it takes
        _plate.Visible = true;
    }
}
