using System;
using System.Threading.Tasks;
using Godot;
using AlteTor.App.Entry;
using AlteTor.App.Feedback;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Theme;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Entry;

// A screen of the gateway. It builds against the flow's state - the email shown here is the very value
// every other screen reads - and raises the flow's actions. It lays itself out top down - a header, the
// fields and the one obligation, then at the bottom the links to the screens it leads to.
public abstract partial class EntryView : VBoxContainer
{
    protected EntryLayer Layer { get; private set; } = null!;
    protected EntryFlow Flow => Layer.Flow;
    public KitForm? Form { get; protected set; }
    public KitAlert? Alert => _alert as KitAlert;

    // The alert keeps its place in the stack: it is swapped, never appended.
    private Control? _alert;
    /// <summary>
    /// -1 means the screen never called AlertSlot, so ShowAlert only clears and never builds an
    /// alert.
    /// </summary>
    private int _alertSlot = -1;

    protected abstract void Compose();

    // Whether this is the screen that is shown now. An answer to a request outlives the view it was asked
    // from, so the view may be freed - or replaced - before it lands; raising it then would alert a screen
    // that was left, or write through a control that no longer exists.
    protected bool IsShown => IsInstanceValid(this) && Layer.View == this;

    public void Build(EntryLayer layer)
    {
        // Layer must be set before Compose runs, because Title, Line and the alert read
        // Layer.InnerWidth while the screen is being built.
        Layer = layer ?? throw new ArgumentNullException(nameof(layer));
        Name = GetType().Name;
        ThemeTypeVariation = Variations.GapMd;

        // A click on a gap between the rows reaches no button. Handle it here and pass it on; the buttons
        // under it still take theirs.
        MouseFilter = MouseFilterEnum.Pass;

        Compose();
    }

    public virtual void FocusFirst() => Form?.FocusFirst();

    public virtual void Shown()
    {
        // Whatever alert survived the switch was raised for the screen this just left.
        ShowAlert(AlertKind.Info, null);
    }

    // Every screen opens on its own name, so it takes the full width.
    protected Label Title(Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Heading, text);
        label.Name = "Title";
        label.CustomMinimumSize = new Vector2(Layer.InnerWidth, 0);
        AddChild(label);
        return label;
    }

    // A secondary, read-only line that says what the screen is for. It takes the full width, like the
    // title - wrapping needs a width to wrap to.
    protected Label Line(Func<UiText> text,
        TextStyle style = TextStyle.Caption)
    {
        Label label = KitText.Make(style, text);
        label.CustomMinimumSize = new Vector2(Layer.InnerWidth, 0);
        label.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        AddChild(label);
        return label;
    }

    // Resolves a label's text again in the current language.
    protected void Refresh(Label label, Func<UiText> text) => label.Text = text().Resolve(Layer.Shell.Localizer);

    // Marks where the alert lives: the child count at this point of Compose.
    protected void AlertSlot() => _alertSlot = GetChildCount();

    // A new answer replaces the old one - the alert says what happened last, not everything since the
    // screen was opened. Without a message the old alert is only cleared.
    public void ShowAlert(AlertKind kind, Msg? message, (Func<UiText> Label, Action Action)? action = null)
    {
        if (_alert is not null)
        {
            // The old alert is detached now rather than left to QueueFree's deferred free, so it
            // no longer counts as a child when the new one is moved into the slot index.
            RemoveChild(_alert);
            _alert.QueueFree();
            _alert = null;
        }

        // Built only when there is a slot to put it in, so it always lands in the same place.
        if (message is { } text && _alertSlot >= 0)
        {
            _alert = new KitAlert(kind, () => text, action)
                { Name = "Alert", CustomMinimumSize = new Vector2(Layer.InnerWidth, 0) };
            AddChild(_alert);
            // The alert is added last and then moved back to the recorded index. With two children
            // before the slot, it lands at index 2, ahead of every row Compose added later.
            MoveChild(_alert, _alertSlot);
        }
    }

    // The page's one answer to a request that failed: name it, and offer the way to report it.
    protected void ShowError(AppError? error)
    {
        if (error is null)
        {
            ShowAlert(AlertKind.Error, null);
            return;
        }

        // The origin is taken from this error's code now, so the report link opens for the failure
        // it was raised with.
        FeedbackOrigin origin = ReportProblem.OriginOf(error.Code);
        ShowAlert(AlertKind.Error, EntryMessages.Error(error),
            (() => L.Common.ReportProblem, () => Layer.OpenFeedback(origin)));
    }

    protected async Task AnswerAsync(Func<Task<AppError?>> action, Action<AppError>? failed = null)
    {
        AppError? error = await action();
        // Success raises nothing here. A screen that was left while awaiting gets neither the
        // alert nor the failed callback.
        if (error is null || !IsShown)
            return;

        ShowError(error);
        failed?.Invoke(error);
    }

    // The screen's one obligation.
    protected KitButton Submit(Func<UiText> label) =>
        new KitButton(ButtonKind.Primary, label) { Name = "Submit", SizeFlagsHorizontal = SizeFlags.ExpandFill };

    // The way to move between the entry screens, below the obligation, centred on one row.
    protected HBoxContainer Links(params Control[] links)
    {
        HBoxContainer row = new HBoxContainer
        {
            Name = "Links",
            Alignment = BoxContainer.AlignmentMode.Center,
            ThemeTypeVariation = Variations.GapSm,

            // As the column is: a gap between the links is not a button.
            MouseFilter = MouseFilterEnum.Pass,
        };

        foreach (Control link in links)
            row.AddChild(link);

        AddChild(row);
        return row;
    }

    // A question and the link that answers it, on one row.
    protected HBoxContainer Footer(Func<UiText> question, KitLink link)
    {
        Label label = KitText.Make(TextStyle.Caption, question);
        // The question is never trimmed, so it keeps its full text beside the link.
        label.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        label.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);

        return Links(label, link);
    }

    // Every field that wants an email says so the same way: the email keyboard, the flow's value, and the
    // binding back into the flow.
    protected KitTextInput EmailInput()
    {
        KitTextInput input = new()
        {
            Name = "Email",
            Text = Flow.Email.Value,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress,
        };
        // Each edit goes straight into the flow, so any other screen that opens next reads the
        // same email.
        input.Changed += () => Flow.SetEmail(input.Text);

        return input;
    }

    // A labelled, checked field: added as the screen's child and to the form's gate when there is one.
    protected KitFormField Field(Func<UiText> label, IKitField input, Func<string, Msg?> rule,
        Func<UiText>? hint = null)
    {
        KitFormField field = new KitFormField(label, input, rule, hint);
        AddChild(field);
        // A field is checked only if Form is assigned before this call; without a form it is laid
        // out but gates nothing.
        Form?.Add(field);
        return field;
    }
}
