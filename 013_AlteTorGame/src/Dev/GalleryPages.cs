/*
 * Builds the developer gallery: a fixed list of pages, each with an id, a title, the names of the
 * widgets it samples, a stage frame and a builder that returns the page's control tree. A caller
 * finds a page with Get or walks All, then passes it to OnSurface, which wraps the builder's
 * output in a glass backdrop and a padded margin inside a root of at least Size. The builders show
 * each widget in set states, either through GalleryStates or through the widget's own properties.
 * Work that needs the scene tree waits for the control's Ready event or the page context's
 * WhenShown callback. Shared helpers at the end make the captions, grids, rows, columns and
 * disabled fields, so every page uses the same gaps and mouse rules.
 */
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Kit;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game;
using AlteTor.Game.Input;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Realtime;
using Godot;
using GlassSurface = AlteTor.Game.Shell.GlassSurface;
using CountBadge = AlteTor.Game.Kit.KitBadge;
using Label = Godot.Label;

namespace AlteTor.Game.Dev;

/// <summary>Catalogue of the widgets, laid out beside their vocabulary in <c>DESIGN.md</c> so nothing is shown without its word. Each sample is handed to the stage already inside its surface and frame (the kit draws no backdrop of its own, the window supplies it). Every page is declared by its id, its title, the words it shows and the frame it sits in.</summary>
public static class GalleryPages {
    /// <summary>How far the surface's content stands off its inner edge, which is also how wide the surface stands off the frame that holds it.</summary>
    public const int Padding = 20;

    /// <summary>
    /// Minimum size of every page root that OnSurface builds, 760 by 520. The padded content area
    /// inside it is therefore at least 720 by 480, since Padding takes 20 from each side.
    /// </summary>
    public static readonly Godot.Vector2 Size = new(760, 520);

    /// <summary>Every page, in the order the tour walks.</summary>
    public static IReadOnlyList<GalleryPage> All { get; } = [
        new GalleryPage("text", () => L.Gallery.Page.Text, ["Text", "Kbd", "Link"], StageFrame.Screen, TextPage),
        new GalleryPage("buttons", () => L.Gallery.Page.Buttons, ["Button"], StageFrame.Panel, ButtonsPage),
        new GalleryPage("inputs", () => L.Gallery.Page.Inputs, ["TextInput", "PasswordInput", "NumberInput"], StageFrame.Screen, InputsPage),
        new GalleryPage("choices", () => L.Gallery.Page.Choices, ["Checkbox", "Switch", "Radio", "Select", "Slider"], StageFrame.Panel, ChoicesPage),
        new GalleryPage("lists", () => L.Gallery.Page.List, ["Select", "Radio", "Slider"], StageFrame.Screen, ListsPage),
        new GalleryPage("display", () => L.Gallery.Page.Display, ["Icon", "Badge", "Tag", "StatusDot", "Spinner", "ProgressBar", "Divider", "Skeleton"], StageFrame.Window, DisplayPage),
        new GalleryPage("forms", () => L.Gallery.Page.Forms, ["FormField", "CodeInput"], StageFrame.Plain, FormsPage),
        new GalleryPage("status", () => L.Gallery.Page.Status, ["AlertMessage", "Toast", "ConnectionIndicator"], StageFrame.Panel, StatusPage),
        new GalleryPage("menu", () => L.Gallery.Page.Menu, ["ContextMenu", "MenuItem", "LanguageChoice"], StageFrame.Screen, MenuPage),
        new GalleryPage("tooltip", () => L.Gallery.Page.Tooltip, ["Tooltip"], StageFrame.Plain, TooltipPage),
        new GalleryPage("dialog", () => L.Gallery.Page.Dialog, ["Dialog"], StageFrame.Window, DialogPage),
        new GalleryPage("confirm", () => L.Gallery.Page.Confirm, ["ConfirmDialog"], StageFrame.Panel, ConfirmPage),
    ];

    /// <summary>
    /// Twelve options shared by the select on the lists page, which starts on "canopus". The ids
    /// are the values a select reports; the lambdas fetch the localized label each time it is read.
    /// </summary>
    private static readonly ChoiceOption[] Stars = [
        new("achernar", () => L.Gallery.Sample.Star.Achernar),
        new("aldebaran", () => L.Gallery.Sample.Star.Aldebaran),
        new("altair", () => L.Gallery.Sample.Star.Altair),
        new("antares", () => L.Gallery.Sample.Star.Antares),
        new("arcturus", () => L.Gallery.Sample.Star.Arcturus),
        new("betelgeuse", () => L.Gallery.Sample.Star.Betelgeuse),
        new("canopus", () => L.Gallery.Sample.Star.Canopus),
        new("capella", () => L.Gallery.Sample.Star.Capella),
        new("deneb", () => L.Gallery.Sample.Star.Deneb),
        new("polaris", () => L.Gallery.Sample.Star.Polaris),
        new("procyon", () => L.Gallery.Sample.Star.Procyon),
        new("sirius", () => L.Gallery.Sample.Star.Sirius),
    ];

    /// <summary>The first page carrying <paramref name="id"/>.</summary>
    public static GalleryPage Get(string id) => All.FirstOrDefault(page => page.Id == id) ?? throw new System.ArgumentException($"No gallery page '{id}'.", nameof(id));

    /// <summary>Lays a page out the way the stage holds it, standard effect included.</summary>
    public static Control OnSurface(GalleryPage page, GalleryPageContext context) {
        // Both arguments are checked before any node is made, so a null fails here and never
        // leaves a half-built root behind.
        System.ArgumentNullException.ThrowIfNull(page);
        System.ArgumentNullException.ThrowIfNull(context);
        // The root's name is "Page-" plus the id, so the buttons page's root is "Page-buttons".
        // Ignore keeps the root from taking mouse events itself, while the widgets inside still
        // get theirs.
        Control root = new() { Name = "Page-" + page.Id, CustomMinimumSize = Size, MouseFilter = Control.MouseFilterEnum.Ignore };
        // DESIGN.md's notes surface, with one cut.
        GlassSurface backdrop = new() { Layer = SurfaceLayer.FloatingGroup, CutSize = 14, MouseFilter = Control.MouseFilterEnum.Ignore };
        // FullRect stretches the backdrop over the whole root, so it grows with the root whenever
        // the root is larger than Size.
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The backdrop is added before the content. Godot draws children in order, so the glass
        // lies under the page.
        root.AddChild(backdrop);
        MarginContainer content = new() { Name = "Content", MouseFilter = Control.MouseFilterEnum.Ignore };
        // The same Padding goes on all four sides, so the built page sits exactly Padding inside
        // the glass on every edge.
        content.AddThemeConstantOverride(ThemeItems.MarginLeft, Padding);
        content.AddThemeConstantOverride(ThemeItems.MarginTop, Padding);
        content.AddThemeConstantOverride(ThemeItems.MarginRight, Padding);
        content.AddThemeConstantOverride(ThemeItems.MarginBottom, Padding);
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The builder runs here, once per OnSurface call. Each call yields fresh controls, and any
        // Ready or WhenShown hooks the builder sets up belong to that copy.
        content.AddChild(page.Build(context));
        root.AddChild(content);
        return root;
    }

    /// <summary>
    /// The text page stacks one label per text style, then the keyboard chips and a flow of link
    /// samples.
    /// </summary>
    private static Control TextPage(GalleryPageContext context) {
        VBoxContainer column = Column(Variations.GapMd);
        // The product name is passed through UiText.Verbatim, so it is shown as written and not
        // looked up in the locale tables.
        column.AddChild(Text(TextStyle.Display, () => UiText.Verbatim("AlteTor")));
        column.AddChild(Text(TextStyle.Heading, () => L.Gallery.Sample.Title));
        column.AddChild(Text(TextStyle.Title, () => L.Gallery.Sample.Heading));
        // The body text wraps, so its minimum width of 440 sets the line length. ShrinkBegin stops
        // the column from stretching it wider.
        Label body = KitText.Make(TextStyle.Body, () => L.Gallery.Sample.Body, wrap: true);
        body.CustomMinimumSize = new Godot.Vector2(440, 0);
        body.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        column.AddChild(body);
        HBoxContainer row = Row(Variations.GapLg);
        row.AddChild(Text(TextStyle.Label, () => L.Gallery.Sample.Label));
        row.AddChild(Text(TextStyle.Mono, () => UiText.Verbatim("KX7-447")));
        row.AddChild(Text(TextStyle.Caption, () => L.Gallery.Sample.Caption));
        column.AddChild(row);
        // No wrapping here, with only a 220 minimum width, so this sample shows a line that is not
        // broken onto further lines.
        Label flow = KitText.Make(TextStyle.Body, () => L.Gallery.Sample.Cut, wrap: false);
        flow.CustomMinimumSize = new Godot.Vector2(220, 0);
        flow.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        column.AddChild(flow);
        column.AddChild(KitDivider.Horizontal());
        HBoxContainer keys = Row(Variations.GapSm);
        // The chord's label is built for the platform that ShellInput.IsMac reports, so the
        // Command key reads differently on macOS than elsewhere.
        keys.AddChild(new KitKbd(() => UiText.Verbatim(new KeyChord("W", Command: true).Label(ShellInput.IsMac))));
        keys.AddChild(new KitKbd(() => UiText.Verbatim(new KeyChord("T", Command: true, Shift: true).Label(ShellInput.IsMac))));
        keys.AddChild(new KitKbd(() => UiText.Verbatim("Esc")));
        keys.AddChild(new KitKbd(() => L.Panels.Shortcuts.Wheel));
        column.AddChild(keys);
        HFlowContainer linkFlow = Flow();
        // This link has an action and no url, while the next has a url and no action. Between them
        // they cover both ways a link can respond.
        linkFlow.AddChild(new KitLink(() => L.Gallery.Sample.Guide, url: null, action: () => { }));
        linkFlow.AddChild(new KitLink(() => L.Gallery.Sample.Site, url: "https://studio.example", action: null));
        // Same link as the first, staged in the focus look through GalleryStates instead of real
        // keyboard focus.
        linkFlow.AddChild(GalleryStates.Show(new KitLink(() => L.Gallery.Sample.Guide, url: null, action: () => { }), GalleryState.Focus));
        // Off disables the link and DisabledReason supplies the text that explains why.
        linkFlow.AddChild(new KitLink(() => L.Gallery.Sample.Guide, url: null, action: () => { }) { Off = true, DisabledReason = () => L.Gallery.Sample.DisabledReason });
        column.AddChild(linkFlow);
        return column;
    }

    /// <summary>
    /// The buttons page is a grid with one column per kind and one row per state. The first row
    /// holds the kind captions, and each later row begins with its state caption.
    /// </summary>
    private static Control ButtonsPage(GalleryPageContext context) {
        // Every kind in every state the hierarchy distinguishes: the primary action, the ordinary button, secondary
        // actions kept plain, an action that destroys something marked as one, the icon-only button, and the toggle held down.
        (System.Func<Msg> kind, System.Func<GalleryState?, KitButton> make)[] kinds = [
            (() => L.Gallery.Kind.Primary, state => new KitButton(ButtonKind.Primary, () => L.Gallery.Sample.Save)),
            (() => L.Gallery.Kind.Secondary, state => new KitButton(ButtonKind.Secondary, () => L.Gallery.Sample.Export)),
            (() => L.Gallery.Kind.Ghost, state => new KitButton(ButtonKind.Ghost, () => L.Gallery.Sample.Details)),
            (() => L.Gallery.Kind.Danger, state => new KitButton(ButtonKind.Danger, () => L.Gallery.Sample.Delete)),
            (() => L.Gallery.Kind.Icon, state => new KitButton(ButtonKind.Icon, () => L.Common.Close, Icon.Close)),
            (() => L.Gallery.Kind.Toggle, state => new KitButton(ButtonKind.Toggle, () => L.Gallery.Sample.Pin, Icon.Pin) { ButtonPressed = state == GalleryState.Pressed }),
        ];
        (System.Func<Msg> name, GalleryState? state, System.Action<KitButton>? change)[] states = [
            (() => L.Gallery.State.Normal, null, null),
            (() => L.Gallery.State.Hover, GalleryState.Hover, null),
            (() => L.Gallery.State.Pressed, GalleryState.Pressed, null),
            (() => L.Gallery.State.Focus, GalleryState.Focus, null),
            (() => L.Gallery.State.Disabled, null, button => {
                // The disabled row has no GalleryState. It changes the real button, setting it off
                // and giving the same reason Disable uses for fields.
                button.Off = true;
                button.DisabledReason = () => L.Gallery.Sample.DisabledReason;
            }),
            (() => L.Gallery.State.Loading, null, button => button.Loading = true),
        ];
        // One extra column holds the state captions. With six kinds and six states the grid gets 7
        // columns and 7 rows, 49 cells in all.
        GridContainer grid = Grid(kinds.Length + 1);
        // This empty cell keeps the captions aligned. Without it every kind caption would move one
        // column left.
        grid.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore }); // the corner above the labels of state
        foreach ((System.Func<Msg> name, _) in kinds) {
            grid.AddChild(Caption(name));
        }
        // States are the outer loop and kinds the inner loop, which matches the grid's row-major
        // fill: one caption, then one button per kind.
        foreach ((System.Func<Msg> name, GalleryState? state, System.Action<KitButton>? change) in states) {
            grid.AddChild(Caption(name));
            foreach ((_, System.Func<GalleryState?, KitButton> make) in kinds) {
                // Each call to make builds a new button. The toggle factory reads the state and
                // sets ButtonPressed only for Pressed, while the other factories ignore it.
                KitButton button = make(state);
                // The toggle in the Pressed row is truly pressed already, so it is not also given
                // the staged pressed look. Every other button with a state gets the staged look.
                if (state is GalleryState held && !(button.Kind == ButtonKind.Toggle && held == GalleryState.Pressed)) {
                    GalleryStates.Show(button, held); // the toggle already holds its pressed look for real
                }
                // The disabled and loading changes run after the staged look, on buttons that have
                // no staged state anyway.
                change?.Invoke(button);
                // ShrinkBegin keeps each button at its own width instead of filling its grid
                // column.
                button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                grid.AddChild(button);
            }
        }
        return grid;
    }

    /// <summary>
    /// The inputs page puts three field kinds in columns and six states in rows. Each cell is built
    /// by the row index, which the cell builders and Field read.
    /// </summary>
    private static Control InputsPage(GalleryPageContext context) {
        // Whole numbers from 0 to 5000 in steps of 1, shared by every number cell on the page.
        NumberRules integer = new() { Minimum = 0, Maximum = 5000, Step = 1, OffersMaximum = true };
        (System.Func<Msg> kind, System.Func<int, Control> make)[] kinds = [
            (() => L.Gallery.Kind.Text, row => TextCell(row)),
            (() => L.Gallery.Sample.Password, row => PasswordCell(row)),
            (() => L.Gallery.Sample.Amount, row => NumberCell(row, integer)),
        ];
        // The order of these states is a contract. TextCell, NumberCell and Field pick their
        // behaviour by row index: 0 empty, 1 filled, 2 hover, 3 focus, 4 error, 5 disabled.
        // Reordering this list without changing them puts the wrong captions on the cells.
        System.Func<Msg>[] states = [
            () => L.Gallery.State.Empty,
            () => L.Gallery.State.Filled,
            () => L.Gallery.State.Hover,
            () => L.Gallery.State.Focus,
            () => L.Gallery.State.Error,
            () => L.Gallery.State.Disabled,
        ];
        // Three kinds plus the caption column gives a grid 4 columns wide.
        GridContainer grid = Grid(kinds.Length + 1);
        grid.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore });
        foreach ((System.Func<Msg> kind, _) in kinds) {
            grid.AddChild(Caption(kind));
        }
        for (int row = 0; row < states.Length; row++) {
            grid.AddChild(Caption(states[row]));
            foreach ((System.Func<Msg> name, System.Func<int, Control> make) in kinds) {
                Control cell = make(row);
                // A minimum width of 150 lets every cell in a column line up, whatever its text.
                cell.CustomMinimumSize = new Godot.Vector2(150, 0);
                // Each cell is given the kind caption as its accessible name, with an empty second
                // argument. The caption is re-read through the localizer, so it follows a change
                // of language. This relies on every kind builder returning a control that
                // implements IKitField.
                KitBindings.BindLocale(cell, localizer => ((IKitField)cell).Describe(localizer.Text(name()), ""));
                grid.AddChild(cell);
            }
        }
        return grid;
    }

    private static KitTextInput TextCell(int row) {
        KitTextInput input = new(() => L.Gallery.Sample.FleetPlaceholder);
        // Row 0 waits empty; every other state holds a word. Row 4 is the one state that is wrong.
        if (row > 0) {
            // The error row gets the one-letter text "A", which is what row 4 pairs with the
            // invalid look that Field sets.
            input.Text = row == 4 ? "A" : "Aurora";
        }
        // A plain text input is both the field that carries the looks and the whole control that
        // gets disabled, so it is passed twice.
        Field(input, row, input);
        return input;
    }

    private static KitPasswordInput PasswordCell(int row) {
        KitPasswordInput input = new();
        if (row > 0) {
            // Every row after the empty one holds the same sample password, including the error
            // and disabled rows.
            input.Text = "orbita-447";
        }
        // The staged looks go on the password input's inner text field, while disabling acts on
        // the whole password control.
        Field(input.Field, row, input);
        return input;
    }

    private static KitNumberInput NumberCell(int row, NumberRules rules) {
        // Rows 0 (empty) and 4 (error) start with no value.
        KitNumberInput number = new(rules, row == 0 || row == 4 ? null : 1200);
        if (row == 4) {
            // Once the control is ready, the error row's text is replaced with "12,5", which these
            // whole-number rules do not accept. The event handler runs after the control's own
            // ready work, so that work cannot overwrite the text.
            number.Ready += () => number.Field.Text = "12,5";
        }
        Field(number.Field, row, number);
        return number;
    }

    // The shared states of a field cell: placed once, at the field, so the whole group reads as one control.
    private static void Field(KitTextInput field, int row, IKitField whole) {
        // Rows 0 and 1 match no case and keep the control's plain look. Their difference, empty or
        // filled, comes from the text the cell builder set.
        switch (row) {
        case 2: GalleryStates.Show(field, GalleryState.Hover); break;
        case 3: GalleryStates.Show(field, GalleryState.Focus); break;
        // The error row sets Invalid on the text field directly and uses no GalleryState.
        case 4: field.Invalid = true; break;
        case 5: Disable(whole); break;
        }
    }

    /// <summary>
    /// The choices page is a grid of checkbox, switch and select in each state, with a radio group
    /// and a slider beneath it.
    /// </summary>
    private static Control ChoicesPage(GalleryPageContext context) {
        ChoiceOption[] materials = [
            new("iron", () => L.Gallery.Sample.Iron),
            new("copper", () => L.Gallery.Sample.Copper),
            new("carbon", () => L.Gallery.Sample.Carbon),
            new("water", () => L.Gallery.Sample.Water),
        ];
        (System.Func<Msg> name, GalleryState? mode, bool on, bool invalid, bool off)[] states = [
            (() => L.Gallery.State.Off, null, false, false, false),
            (() => L.Gallery.State.On, null, true, false, false),
            (() => L.Gallery.State.Hover, GalleryState.Hover, false, false, false),
            (() => L.Gallery.State.Focus, GalleryState.Focus, true, false, false),
            (() => L.Gallery.State.Error, null, false, true, false),
            (() => L.Gallery.State.Disabled, null, true, false, true),
        ];
        // A corner cell plus three kind captions, so each later row is one state caption and three
        // controls.
        GridContainer grid = Grid(4);
        grid.AddChild(new Control { MouseFilter = Control.MouseFilterEnum.Ignore });
        grid.AddChild(Caption(() => L.Gallery.Kind.Checkbox));
        grid.AddChild(Caption(() => L.Gallery.Kind.Switch));
        grid.AddChild(Caption(() => L.Gallery.Kind.Select));
        foreach ((System.Func<Msg> name, GalleryState? mode, bool on, bool invalid, bool off) in states) {
            grid.AddChild(Caption(name));
            KitCheckbox checkbox = new(() => L.Gallery.Sample.Accept) { ButtonPressed = on };
            KitSwitch power = new(() => L.Gallery.Sample.Notify) { ButtonPressed = on };
            // The select holds "carbon" in rows where on is true and has nothing chosen otherwise.
            // That is how it shows the on and off states alongside the checkbox and switch.
            KitSelect picker = new(materials, on ? "carbon" : null) { CustomMinimumSize = new Godot.Vector2(160, 0) };
            // All three controls of a row get the same staging. The casts to IKitField below rely
            // on each of them implementing it.
            foreach (Control control in new Control[] { checkbox, power, picker }) {
                if (mode is GalleryState state) {
                    GalleryStates.Show(control, state);
                }
                if (invalid) {
                    // The invalid look waits for Ready, so it is set after the control has built
                    // its own parts.
                    control.Ready += () => ((IKitField)control).ShowInvalid(true);
                }
                if (off) {
                    // Disabled rows keep on set to true, so a disabled control is shown in its
                    // checked or chosen form.
                    Disable((IKitField)control);
                }
                control.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
                grid.AddChild(control);
            }
        }
        HBoxContainer controls = Row(Variations.GapXxl);
        // Three sizes with "medium" already chosen.
        controls.AddChild(new KitRadioGroup(new[] { new ChoiceOption("small", () => L.Gallery.Sample.Small), new ChoiceOption("medium", () => L.Gallery.Sample.Medium), new ChoiceOption("large", () => L.Gallery.Sample.Large) }, "medium"));
        // The slider runs from 0 to 100 in steps of 5, starts at 70, and sits inside a labelled
        // form field.
        controls.AddChild(new KitFormField(() => L.Gallery.Sample.Volume, new KitSlider(new NumberRules { Minimum = 0, Maximum = 100, Step = 5 }, 70) { CustomMinimumSize = new Godot.Vector2(300, 0) }));
        VBoxContainer page = Column(Variations.GapLg);
        page.AddChild(grid);
        page.AddChild(controls);
        return page;
    }

    private static Control ListsPage(GalleryPageContext context) {
        // A select opens over the page, so the shot is taken with its list showing, which calls
        // <see cref="KitSelect.Open"/> on entering the page.
        HBoxContainer controls = Row(Variations.GapXxl);
        // This select shows Stars with "canopus" already chosen, 220 wide at least.
        KitSelect systems = new(Stars, "canopus") { CustomMinimumSize = new Godot.Vector2(220, 0) };
        // ShrinkBegin keeps the field at its own height beside the taller radio column, so the
        // list drops from where the field sits.
        KitFormField field = new(() => L.Gallery.Sample.System, systems) { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        controls.AddChild(field);
        // The handler ignores its argument and only opens the list.
        context.WhenShown(_ => systems.Open()); // the shot is taken with the list showing, before the first frame is drawn
        VBoxContainer radios = Column(Variations.GapLg);
        radios.AddChild(Caption(() => L.Gallery.Kind.Radio));
        HBoxContainer modes = Row(Variations.GapXl);
        // The three radio groups show focus, error and disabled in that order, one look each.
        foreach ((GalleryState? mode, bool invalid, bool off) in new (GalleryState?, bool, bool)[] { (GalleryState.Focus, false, false), (null, true, false), (null, false, true) }) {
            KitRadioGroup group = new(new[] { new ChoiceOption("small", () => L.Gallery.Sample.Small), new ChoiceOption("large", () => L.Gallery.Sample.Large) }, "small");
            if (mode is GalleryState state) {
                GalleryStates.Show(group, state);
            }
            if (invalid) {
                // The error look is set on Ready, the same deferral the choices grid uses.
                group.Ready += () => group.ShowInvalid(true);
            }
            if (off) {
                Disable(group);
            }
            modes.AddChild(group);
        }
        radios.AddChild(modes);
        radios.AddChild(Caption(() => L.Gallery.Kind.Slider));
        // Both sliders come from the same helper, so they differ only in their focused or disabled
        // staging.
        KitSlider focused = Slider();
        GalleryStates.Show(focused, GalleryState.Focus);
        radios.AddChild(focused);
        KitSlider disabledSlider = Slider();
        Disable(disabledSlider);
        radios.AddChild(disabledSlider);
        // Every control carries the name its kind answers to, even while its cell types it apart: the kind column owns
        // the visible caption, and the name is what a screen reader reads back from the control itself.
        foreach (IKitField slider in new IKitField[] { focused, disabledSlider }) {
            // The kind caption is the slider's accessible name, as the comment above explains. The
            // cast to Control relies on each IKitField here also being a node.
            KitBindings.BindLocale((Control)slider, localizer => slider.Describe(localizer.Text(L.Gallery.Kind.Slider), ""));
        }
        foreach (Godot.Node child in modes.GetChildren()) {
            // Only the radio groups have been added to modes at this point, so every child gets
            // the radio caption. Adding a child to modes that is not an IKitField would make this
            // cast fail.
            KitBindings.BindLocale(child, localizer => ((IKitField)child).Describe(localizer.Text(L.Gallery.Kind.Radio), ""));
        }
        controls.AddChild(radios);
        return controls;
    }

    /// <summary>
    /// Values 0 to 100 in steps of 5, starting at 40, with a minimum width of 280.
    /// </summary>
    private static KitSlider Slider() => new(new NumberRules { Minimum = 0, Maximum = 100, Step = 5 }, 40) { CustomMinimumSize = new Godot.Vector2(280, 0) };

    /// <summary>
    /// The display page shows, row by row: icons, badges and tags, status dots, a divider, spinners
    /// and progress bars, then skeleton lines.
    /// </summary>
    private static Control DisplayPage(GalleryPageContext context) {
        VBoxContainer page = Column(Variations.GapMd);
        HBoxContainer icons = Row(Variations.GapMd);
        // Four glyphs are drawn at every size in Icons.Sizes, so the row holds four icons per size
        // plus the three coloured ones after it.
        foreach (int size in Icons.Sizes) {
            foreach (Icon glyph in new[] { Icon.Planet, Icon.Bell, Icon.Settings, Icon.Attention }) {
                icons.AddChild(new KitIcon(glyph, size));
            }
        }
        icons.AddChild(new KitIcon(Icon.Success, Padding, ThemeKeys.Positive)); // a colour is a state, not a choice
        icons.AddChild(new KitIcon(Icon.Error, Padding, ThemeKeys.Negative));
        icons.AddChild(new KitIcon(Icon.Info, Padding, ThemeKeys.Info));
        page.AddChild(icons);
        HBoxContainer marks = Row(Variations.GapMd);
        // Both counts are lambdas, so the badge reads its value when it needs it instead of
        // keeping a copy.
        marks.AddChild(CountBadge.Count(() => 3));
        marks.AddChild(CountBadge.Count(() => 120)); // a count too long to fit stops at its ceiling
        marks.AddChild(new KitTag(() => L.Gallery.Sample.Mining));
        // The second tag is given an action; the first has none.
        marks.AddChild(new KitTag(() => L.Gallery.Sample.Logistics, () => { }));
        page.AddChild(marks);
        HBoxContainer statuses = Row(Variations.GapXl);
        statuses.AddChild(new KitStatusDot(Status.Positive, () => L.Gallery.Sample.Operating));
        statuses.AddChild(new KitStatusDot(Status.Warning, () => L.Gallery.Sample.LowFuel));
        statuses.AddChild(new KitStatusDot(Status.Negative, () => L.Gallery.Sample.Down));
        statuses.AddChild(new KitStatusDot(Status.Info, () => L.Gallery.Sample.Scheduled));
        statuses.AddChild(new KitStatusDot(Status.Neutral, () => L.Gallery.Sample.Idle));
        page.AddChild(statuses);
        page.AddChild(KitDivider.Horizontal());
        HBoxContainer data = Row(Variations.GapXl);
        data.AddChild(new KitSpinner());
        // One spinner keeps its default diameter and the other is set to 32, so both sizes show
        // side by side.
        data.AddChild(new KitSpinner() { Diameter = 32 });
        VBoxContainer bars = Column(Variations.GapSm);
        bars.CustomMinimumSize = new Godot.Vector2(320, 0);
        // Bars at empty, 0.4 and full, then one made without a fraction for the state with no set
        // value.
        foreach (double fraction in new double[] { 0, 0.4, 1 }) {
            bars.AddChild(new KitProgress(fraction));
        }
        bars.AddChild(new KitProgress());
        data.AddChild(bars);
        page.AddChild(data);
        VBoxContainer skeleton = Column(Variations.GapSm);
        // Three placeholder lines of different widths, each 14 high. ShrinkBegin keeps them from
        // stretching to the column's width.
        foreach (float width in new[] { 420f, 300, 360 }) {
            skeleton.AddChild(new KitSkeleton { CustomMinimumSize = new Godot.Vector2(width, 14), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin });
        }
        page.AddChild(skeleton);
        return page;
    }

    /// <summary>
    /// The forms page has two columns: text fields with a hint and an error, then code inputs that
    /// are disabled, partly typed and wrong.
    /// </summary>
    private static Control FormsPage(GalleryPageContext context) {
        HBoxContainer columns = Row(Variations.GapXxl);
        VBoxContainer text = Column(Variations.GapMd);
        text.CustomMinimumSize = new Godot.Vector2(320, 0);
        text.AddChild(new KitFormField(() => L.Gallery.Sample.Email, new KitTextInput(), hint: () => L.Gallery.Sample.EmailHint));
        // The email sample "aurora@" has no domain, and it is paired with the email error reported
        // below.
        KitFormField invalid = new(() => L.Gallery.Sample.Email, new KitTextInput { Text = "aurora@" });
        // The hosting screen reports the error through the field's validation.
        invalid.Ready += () => invalid.Validation.Report(L.Validation.EmailInvalid);
        text.AddChild(invalid);
        // Values 1 to 5000 in steps of 1, starting at 120.
        text.AddChild(new KitFormField(() => L.Gallery.Sample.Amount, new KitNumberInput(new NumberRules { Minimum = 1, Maximum = 5000, Step = 1 }, 120)));
        text.AddChild(new KitFormField(() => L.Gallery.Sample.Notes, new KitTextArea(lines: 3)));
        columns.AddChild(text);
        VBoxContainer codes = Column(Variations.GapMd);
        // Each code input here is built with 6, and every sample typed into them has at most six
        // digits.
        KitCodeInput disabled = new(6);
        Disable(disabled);
        codes.AddChild(new KitFormField(() => L.Gallery.Sample.Code, disabled));
        // A partial code, shown focused.
        KitCodeInput partial = new(6);
        // The digits are typed on Ready, after the input's cells exist, so the key events have a
        // field to reach.
        partial.Ready += () => TypeCode(partial, "447");
        // The focus look is set before the digits are typed, at build time.
        GalleryStates.Show(partial, GalleryState.Focus);
        codes.AddChild(new KitFormField(() => L.Gallery.Sample.Code, partial));
        // A full code that is reported as wrong.
        KitCodeInput full = new(6);
        KitFormField wrongCode = new(() => L.Gallery.Sample.Code, full);
        // The full code is typed first and the error is reported after it, both in one Ready
        // handler on the form field. Reporting before typing would let input typed later act on a
        // field that already shows the error.
        wrongCode.Ready += () => {
            TypeCode(full, "447210");
            wrongCode.Validation.Report(L.Validation.CodeInvalid);
        };
        codes.AddChild(wrongCode);
        columns.AddChild(codes);
        return columns;
    }

    /// <summary>
    /// Types each digit by emitting a key-press event on the input's focus target, so the code
    /// input handles it as if it had been typed. It expects only the digits 0 to 9: Key0 plus the
    /// digit's offset from '0' gives, for '4', the key Key4.
    /// </summary>
    private static void TypeCode(KitCodeInput input, string digits) {
        foreach (char digit in digits) {
            // The target is read afresh for every digit, so each press goes to whatever the input
            // names as its focus target at that moment.
            LineEdit edit = (LineEdit)input.FocusTarget;
            using InputEventKey press = new() { Pressed = true, Keycode = Key.Key0 + (digit - '0'), Unicode = digit };
            // The event is emitted through the GuiInput signal without passing through the
            // viewport's input handling. The using statement frees the event once this digit is
            // done.
            edit.EmitSignal(Control.SignalName.GuiInput, press);
        }
    }

    /// <summary>
    /// The status page lists one alert per kind, two toasts and a connection indicator for each of
    /// three realtime states.
    /// </summary>
    private static Control StatusPage(GalleryPageContext context) {
        VBoxContainer statuses = Column(Variations.GapSm);
        statuses.AddChild(new KitAlert(AlertKind.Info, () => L.Gallery.Sample.Info));
        // Only the success and error alerts are given a dismiss callback. The error alert also has
        // a retry action, and all of these callbacks do nothing.
        statuses.AddChild(new KitAlert(AlertKind.Success, () => L.Gallery.Sample.Success, dismissed: () => { }));
        statuses.AddChild(new KitAlert(AlertKind.Warning, () => L.Gallery.Sample.Warning));
        statuses.AddChild(new KitAlert(AlertKind.Error, () => L.Gallery.Sample.Error, (() => L.Common.Retry, () => { }), () => { }));
        HBoxContainer toasts = Row(Variations.GapLg);
        toasts.AddChild(new KitToast(() => L.Gallery.Sample.Saved, AlertKind.Success) { CustomMinimumSize = new Godot.Vector2(320, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkBegin });
        // The second toast gives no kind, only an action with an undo label and icon.
        toasts.AddChild(new KitToast(() => L.Gallery.Sample.TabsClosed, action: (() => L.Kit.Edit.Undo, Icon.Undo, () => { })) { CustomMinimumSize = new Godot.Vector2(320, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkBegin });
        statuses.AddChild(toasts);
        HBoxContainer connection = Row(Variations.GapXl);
        // One indicator per status shown: connected, reconnecting and disconnected.
        foreach (RealtimeStatus state in new[] { RealtimeStatus.Connected, RealtimeStatus.Reconnecting, RealtimeStatus.Disconnected }) {
            connection.AddChild(new KitConnectionIndicator(state));
        }
        statuses.AddChild(connection);
        return statuses;
    }

    /// <summary>
    /// The menu page shows the language buttons and an icon button that opens a context menu. The
    /// page opens the menu itself, and its submenu one frame later.
    /// </summary>
    private static Control MenuPage(GalleryPageContext context) {
        VBoxContainer page = Column(Variations.GapLg);
        // One button per available language.
        LanguageChoice languages = new();
        // The buttons are built on Ready because AppHost.Of looks the host up from the control,
        // and the control needs its place in the tree for that.
        languages.Ready += () => {
            AppHost host = AppHost.Of(languages);
            languages.Build(host.Localizer, host.Localizer.Languages, Godot.BoxContainer.AlignmentMode.Begin);
            // The loop stops at the first tag that differs from the current locale. If every
            // language equals the current one, nothing is focused.
            foreach ((string tag, Godot.Button button) in languages.LanguageButtons) {
                if (tag != host.Localizer.Locale) {
                    GalleryStates.Focus(button); // the first language that is not the current one
                    break;
                }
            }
        };
        page.AddChild(languages);
        // One anchor (the label is its accessibility name) that opens the menu beneath it.
        KitButton anchor = new(ButtonKind.Icon, () => L.Kit.Menu.Label, Icon.More) { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin }; // a sized tool, not one filling its row
        // Each press opens a new menu below the anchor.
        anchor.Pressed += () => OpenMenu(anchor);
        page.AddChild(anchor);
        context.WhenShown(_ => {
            // The handler opens the menu before the first frame, as its comment says, but the
            // submenu has to wait.
            KitMenu menu = OpenMenu(anchor); // opened before the first frame, so the shot shows the panel
            SceneTree tree = menu.GetTree();
            // The handler removes itself first, so it runs only on the next frame, and opens the
            // submenu only if the menu has not closed by then.
            tree.ProcessFrame += Highlight; // and its submenu on the next frame
            return;
            void Highlight() {
                tree.ProcessFrame -= Highlight;
                if (menu.IsOpen) {
                    // In the list OpenMenu builds, position 5 counting from zero with separators
                    // is the send-to entry, the only one with a submenu. Adding or removing an
                    // entry above it moves that position.
                    menu.OpenSubmenu(5);
                }
            }
        });
        return page;
    }

    private static KitMenu OpenMenu(Godot.Control anchor) {
        // Each opening gets its own flag, starting true. The follow entry's Checked reads it and
        // its Run flips it, so the tick lasts only for that opened menu.
        bool following = true;
        // Every Run is empty except the one for the follow entry. The last entry has a disabled
        // reason and no Run.
        return KitMenu.OpenBelow(anchor, [
            new MenuEntry { Label = () => L.Gallery.Sample.Open, Icon = Icon.Planet, Run = () => { } },
            new MenuEntry { Label = () => L.Gallery.Sample.OpenWindow, Shortcut = new KeyChord("N", Command: true, Shift: true), Icon = Icon.Float, Run = () => { } },
            MenuEntry.Separator,
            new MenuEntry { Label = () => L.Gallery.Sample.Rename, Shortcut = new KeyChord("F2"), Run = () => { } },
            new MenuEntry { Label = () => L.Gallery.Sample.Follow, Checked = () => following, Run = () => following = !following },
            new MenuEntry { Label = () => L.Gallery.Sample.SendTo, Submenu = [
                new MenuEntry { Label = () => L.Gallery.Sample.Aurora, Run = () => { } },
                new MenuEntry { Label = () => L.Gallery.Sample.Borealis, Run = () => { } },
            ] },
            MenuEntry.Separator,
            new MenuEntry { Label = () => L.Gallery.Sample.Scrap, DisabledReason = () => L.Gallery.Sample.ScrapReason },
        ]);
    }

    /// <summary>
    /// The tooltip page centres a disabled save button beside a close button, then pins the save
    /// button's tooltip.
    /// </summary>
    private static Control TooltipPage(GalleryPageContext context) {
        // The tooltip is pinned over the control it describes, so the shot is a check of the service's work
        // and not a screenshot of hover timing.
        CenterContainer page = new() { MouseFilter = Control.MouseFilterEnum.Pass };
        HBoxContainer row = Row(Variations.GapXl);
        page.AddChild(row);
        // The button is disabled with a reason, and that reason is what the pinned tooltip has to
        // show.
        KitButton save = new(ButtonKind.Primary, () => L.Gallery.Sample.Save) { Off = true, DisabledReason = () => L.Gallery.Sample.DisabledReason, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        row.AddChild(save);
        row.AddChild(new KitButton(ButtonKind.Icon, () => L.Common.Close, Icon.Close) { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin });
        context.WhenShown(_ => {
            // This fetches the tooltip source at the path TooltipSource gives relative to a
            // control. It relies on the save button having that node by the time the page is
            // shown.
            TooltipSource source = save.GetNode<TooltipSource>(TooltipSource.PathFromControl);
            Godot.Rect2 rect = save.GetGlobalRect();
            // The tooltip is pinned at the button's centre in global coordinates. For example, a
            // rect at (100, 40) of size (80, 32) pins at (140, 56).
            KitOverlay.Of(save).Tooltips.Pin(source, rect.Position + rect.Size / 2); // settled before the first frame
        });
        return page;
    }

    /// <summary>
    /// The dialog page holds only a button that opens the rename dialog, and it also opens the
    /// dialog when shown.
    /// </summary>
    private static Control DialogPage(GalleryPageContext context) {
        // The dialog opens the moment the page is shown, the way it opens from the button, and the shot shows it.
        // A button opens it again.
        VBoxContainer page = Column(Variations.GapSm);
        KitButton again = new(ButtonKind.Secondary, () => L.Gallery.Sample.Open) { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        // A press builds a new dialog through OpenDialog, each with fresh contents.
        again.Pressed += () => OpenDialog(again);
        page.AddChild(again);
        context.WhenShown(_ => OpenDialog(again)); // opened before the first frame, so the shot shows it
        return page;
    }

    private static void OpenDialog(Godot.Control owner) {
        // The name field starts filled with "Aurora", so the dialog is shown with a value in it.
        KitTextInput name = new(() => L.Gallery.Sample.FleetPlaceholder) { Text = "Aurora" };
        VBoxContainer body = Column(Variations.GapMd);
        body.AddChild(new KitFormField(() => L.Gallery.Sample.FleetName, name));
        body.AddChild(KitText.Make(TextStyle.Body, () => L.Gallery.Sample.Body, wrap: true));
        // The dialog gets a cancel button and a primary save button, each tagged with its role,
        // and opens against owner.
        new KitDialog(() => L.Gallery.Sample.RenameTitle, body, [(new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel), DialogRole.Cancel), (new KitButton(ButtonKind.Primary, () => L.Gallery.Sample.Save), DialogRole.Primary)], true).Open(owner);
    }

    /// <summary>
    /// Same shape as the dialog page: a danger button that asks again when pressed, with the
    /// question also asked when the page is shown.
    /// </summary>
    private static Control ConfirmPage(GalleryPageContext context) {
        VBoxContainer page = Column(Variations.GapSm);
        KitButton again = new(ButtonKind.Danger, () => L.Gallery.Sample.Scrap) { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        again.Pressed += () => Confirm(again);
        page.AddChild(again);
        context.WhenShown(_ => Confirm(again));
        return page;
    }

    /// <summary>
    /// Asks with the danger role and an answer callback that ignores the result, so nothing on the
    /// page changes whatever the answer.
    /// </summary>
    private static void Confirm(Godot.Control owner) => KitConfirmDialog.Ask(owner, () => L.Gallery.Sample.ScrapTitle, () => L.Gallery.Sample.ScrapMessage, () => L.Gallery.Sample.Scrap, DialogRole.Danger, _ => { });

    /// <summary>A run of text laid in its <paramref name="style"/>, bound so it follows the language when it changes.</summary>
    /// <param name="style">The set the run is displayed in, through its theme variation.</param>
    /// <param name="text">What it shows, read fresh on every layout, so the page can restage its signs without rebuilding.</param>
    public static Label Text(TextStyle style, System.Func<UiText> text) {
        // Ignore lets mouse events pass through the label to whatever is behind it. Centring keeps
        // a caption level with the taller controls next to it in a grid row.
        Label label = new() { ThemeTypeVariation = KitText.Variation(style), MouseFilter = Control.MouseFilterEnum.Ignore, VerticalAlignment = VerticalAlignment.Center };
        KitText.Bind(label, text);
        return label;
    }

    /// <summary>
    /// The lambda reads the message afresh on each call, so a caption follows the language the way
    /// Text promises.
    /// </summary>
    private static Label Caption(System.Func<Msg> text) => Text(TextStyle.Caption, () => text());

    /// <summary>
    /// Pass lets a grid handle mouse events and still pass them up to its parent. The gap between
    /// cells comes from the GridGap variation.
    /// </summary>
    private static GridContainer Grid(int columns) => new() { Columns = columns, ThemeTypeVariation = Variations.GridGap, MouseFilter = Control.MouseFilterEnum.Pass };

    /// <summary>
    /// Every disabled sample made through this helper shows the same reason. The buttons and links
    /// that are disabled directly set that same reason themselves.
    /// </summary>
    private static void Disable(IKitField field) {
        field.Off = true;
        field.DisabledReason = () => L.Gallery.Sample.DisabledReason;
    }

    /// <summary>
    /// The flow container's gap comes from a theme variation, not a value set here.
    /// </summary>
    private static HFlowContainer Flow() => new() { ThemeTypeVariation = Variations.FlowGap, MouseFilter = Control.MouseFilterEnum.Pass };

    /// <summary>
    /// A column's spacing comes from the gap variation passed in, so the pages pick a gap and never
    /// give a size.
    /// </summary>
    private static VBoxContainer Column(Godot.StringName gap) => new() { ThemeTypeVariation = gap, MouseFilter = Control.MouseFilterEnum.Pass };

    /// <summary>
    /// Rows follow the same rule as Column: the variation passed in sets the spacing, and Pass lets
    /// mouse events go on up.
    /// </summary>
    private static HBoxContainer Row(Godot.StringName gap) => new() { ThemeTypeVariation = gap, MouseFilter = Control.MouseFilterEnum.Pass };
}
