using System;
using AlteTor.Api.Companies;
using AlteTor.App.Companies;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Companies;

// Found your own. Three fields and a note on the rules — name, ticker, and who holds the keys — then
// Submit. Each field checks itself as you type: its verdict pops in under the field once the check
// comes back, and Submit stays off until the form can be sent. Sending relabels Submit
// (`form.View.Sending`); failure shows the mapped error in an alert (`paused` for scheduled updates).
public sealed partial class FoundingForm : VBoxContainer
{
    private readonly ShellContext shell;
    private readonly CompanyForm form;
    private readonly Reactor reactor;
    private readonly Label rulesText;
    private readonly VBoxContainer alerts;
    private Effect? follow;
    private CompanyFormView? shown;

    public FoundingForm(ShellContext shell, CompanyForm form, Reactor reactor)
    {
        this.shell = shell ?? throw new ArgumentNullException(nameof(shell));
        this.form = form ?? throw new ArgumentNullException(nameof(form));
        this.reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Name = "FoundingForm";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(KitText.Make(TextStyle.Body, () => Localization.L.Company.New.Intro, true));

        (NameInput, NameStatus) = Field(CompanyField.Name, () => Localization.L.Company.New.Name,
            () => Localization.L.Company.New.NameHint);
        (TickerInput, TickerStatus) = Field(CompanyField.Ticker, () => Localization.L.Company.New.Ticker,
            () => Localization.L.Company.New.TickerHint);
        (CeoInput, CeoStatus) = Field(CompanyField.CeoName, () => Localization.L.Company.New.CeoName,
            () => Localization.L.Company.New.CeoNameHint);

        Rules = new KitLink(() => RulesShown ? L.Company.New.RulesHide : L.Company.New.Rules, null, ToggleRules)
        {
            Name = "Rules",
        };
        AddChild(Rules);
        rulesText = KitText.Make(TextStyle.Caption, () => Localization.L.Company.New.RulesText, true);
        rulesText.Name = "RulesText";
        rulesText.ThemeTypeVariation = Variations.TextHint;
        rulesText.Visible = false;
        AddChild(rulesText);

        alerts = new VBoxContainer { Name = "Alerts", ThemeTypeVariation = Variations.GapSm };
        AddChild(alerts);
        Submit = new KitButton(ButtonKind.Primary, () => Localization.L.Company.New.Submit)
        {
            Name = "Submit",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        Submit.Pressed += Send;
        AddChild(Submit);

        // The effect exists only while the node is bound and is disposed on unbind, so Sync never
        // runs on a detached form.
        NodeBindings.Bind(this, () => follow = reactor.Effect(Sync), () =>
        {
            follow?.Dispose();
            follow = null;
        });
        NodeBindings.Bind(this, () => shell.Localizer.LocaleChanged += Resync, () => shell.Localizer.LocaleChanged -= Resync);
    }

    public KitTextInput NameInput { get; }

    public KitTextInput TickerInput { get; }

    public KitTextInput CeoInput { get; }

    // One small line under each field — the localized verdict of its check; hidden when there is none.
    public Label NameStatus { get; }

    public Label TickerStatus { get; }

    public Label CeoStatus { get; }

    public KitLink Rules { get; }

    public bool RulesShown => rulesText.Visible;

    public KitButton Submit { get; }

    public KitAlert? Alert { get; private set; }

    /// <summary>
    /// Safe to repeat after the effect's own run: Sync returns early when the view is unchanged.
    /// </summary>
    public override void _Ready() => Sync();

    // Where the caller puts focus the first time the form is shown.
    public void FocusFirst() => NameInput.GrabFocus();

    // The headless seam: stands in for the GUI's typing — writes the field's text and emits
    // `TextChanged` exactly once with it.
    public void Type(KitTextInput input, string text)
    {
        ArgumentNullException.ThrowIfNull(input);
        input.Text = text;
        // Text is set before the signal because the Changed handler reads input.Text rather than
        // the signal's argument.
        input.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    private (KitTextInput Input, Label Status) Field(CompanyField field, Func<UiText> label, Func<UiText> hint)
    {
        var input = new KitTextInput { Name = field.ToString() };
        input.Changed += () => form.Edit(field, input.Text);
        input.Submitted += Send;
        AddChild(new KitFormField(label, input, null, hint) { Name = $"{field}Field" });

        var status = new Label
        {
            Name = $"{field}Status",
            ThemeTypeVariation = Variations.TextLabel,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
        };
        AddChild(status);
        return (input, status);
    }

    private void Send()
    {
        // Enter in any field also lands here and skips the disabled Submit, so the CanSend check
        // must stay.
        if (form.View.Value.CanSend)
        {
            // Not awaited. Progress and outcome come back through form.View (Sending, Error),
            // which Sync renders.
            form.SendAsync();
        }
    }

    private void ToggleRules()
    {
        rulesText.Visible = !rulesText.Visible;
        // The link's text is rewritten here so it matches the new state at once. The accessibility
        // name is kept equal to it.
        Rules.Button.Text = shell.Localizer.Text(RulesShown ? L.Company.New.RulesHide : L.Company.New.Rules);
        Rules.Button.AccessibilityName = Rules.Button.Text;
    }

    // A locale change forgets the last rendered view, so the texts are rebuilt in the new language.
    private void Resync()
    {
        shown = null;
        Sync();
    }

    private void Sync()
    {
        CompanyFormView view = form.View.Value;
        // Views are compared by reference, so any change to the form must arrive as a new view
        // object or it is never drawn. Resync clears this to force a redraw.
        if (ReferenceEquals(view, shown))
        {
            return;
        }

        shown = view;
        Show(NameStatus, CompanyField.Name, view.NameCheck);
        Show(TickerStatus, CompanyField.Ticker, view.TickerCheck);
        Show(CeoStatus, CompanyField.CeoName, view.CeoCheck);

        Submit.Off = !view.CanSend;
        Submit.Label = view.Sending ? new Func<UiText>(() => L.Company.New.Sending) : () => L.Company.New.Submit;

        if (Alert is not null)
        {
            // RemoveChild detaches the old alert now; QueueFree alone would leave it in the box
            // until the end of the frame, next to its replacement.
            alerts.RemoveChild(Alert);
            Alert.QueueFree();
            Alert = null;
        }

        if (view.Error is { } error)
        {
            // A paused service replaces the error-code message instead of adding to it.
            Alert = view.Paused
                ? new KitAlert(AlertKind.Warning, () => Localization.L.Company.New.Paused) { Name = "Paused" }
                : new KitAlert(AlertKind.Error, () => Localization.L.Errors.ForCode(error.Code)) { Name = "Error" };
            alerts.AddChild(Alert);
        }
    }

    private void Show(Label label, CompanyField field, FieldCheck check)
    {
        Msg? text = CompanyTexts.Check(field, check);
        label.Visible = text is not null;
        label.Text = text is { } localized ? shell.Text(localized) : "";
        // Any other state, including one with no verdict, gets the neutral hint style.
        label.ThemeTypeVariation = check.State switch
        {
            FieldState.Available => Variations.TextPositive,
            FieldState.Taken or FieldState.Invalid or FieldState.Reserved => Variations.TextNegative,
            _ => Variations.TextHint,
        };
    }
}
