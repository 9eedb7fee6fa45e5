using System.Collections.Generic;
using System.Threading.Tasks;
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>O livro público: o resumo por mês, com os números a partir dos fatos
/// do JOGO e o próprio texto.
/// O servidor resume o que o administrador validou, <b>nunca redige</b>: o texto aqui é do
/// administrador, em português e em inglês, e publicar é uma ação pesada como as outras
/// (``HeavyActionForm``), com revisão no fim.</summary>
public sealed partial class TransparencyDeskView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly AdminTransparency _transparency;
    private readonly AdminMode _admin;
    private readonly Reactor _reactor;
    private readonly VBoxContainer _months;
    private readonly VBoxContainer _numbers;
    private readonly VBoxContainer _editor;
    private readonly Label _state;

    private Effect? _follow;
    private TransparencyView? _shown;
    private MonthlySummary? _editing;
    private KitAlert? _formAlert;

    /// <summary>Um botão por mês do livro, pelo rótulo.</summary>
    public Dictionary<string, KitButton> Months { get; } = new();

    /// <summary>Um item dos números por item do jogo, pelo código.</summary>
    public Dictionary<string, Label> Items { get; } = new();

    public TransparencyDeskView(ShellContext shell, AdminTransparency transparency, AdminMode admin, Reactor reactor)
    {
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _transparency = transparency ?? throw new System.ArgumentNullException(nameof(transparency));
        _admin = admin ?? throw new System.ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new System.ArgumentNullException(nameof(reactor));
        Name = "Transparency";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Transparency.Months));
        _months = new VBoxContainer { Name = "Months", ThemeTypeVariation = Variations.GapSm };
        AddChild(_months);

        AddChild(KitDivider.Horizontal());

        _numbers = new VBoxContainer { Name = "Numbers", ThemeTypeVariation = Variations.GapSm };
        AddChild(_numbers);

        // O editor só aparece com um rascunho aberto.
        _editor = new VBoxContainer { Name = "Editor", ThemeTypeVariation = Variations.GapSm, Visible = false };
        _editor.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Transparency.TextTitle));
        En = new KitTextArea(() => L.Admin.Transparency.TextEn, lines: 6) { Name = "En" };
        PtBr = new KitTextArea(() => L.Admin.Transparency.TextPtBr, lines: 6) { Name = "PtBr" };
        _editor.AddChild(En);
        _editor.AddChild(PtBr);

        var act = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        Save = new KitButton(ButtonKind.Secondary, () => L.Admin.Transparency.Save) { Name = "Save" };
        Save.Pressed += () => _ = SaveAsync();
        Publish = new KitButton(ButtonKind.Primary, () => L.Admin.Transparency.Publish) { Name = "Publish" };
        Publish.Pressed += OpenReview;
        act.AddChild(Save);
        act.AddChild(Publish);
        _editor.AddChild(act);

        _state = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(""), true);
        _state.Name = "State";
        _editor.AddChild(_state);
        AddChild(_editor);

        // Each entry into the tree makes a new effect and starts a fresh load, whose task is
        // discarded. Exit disposes the effect so it stops calling Sync on a detached view.
        TreeEntered += () => { _follow = _reactor.Effect(Sync); _ = _transparency.OpenAsync(); };
        TreeExiting += () => { _follow?.Dispose(); _follow = null; };
    }

    /// <summary>O texto em inglês, como o administrador o escreveu.</summary>
    public KitTextArea En { get; }

    /// <summary>O texto em português.</summary>
    public KitTextArea PtBr { get; }

    public KitButton Save { get; }
    public KitButton Publish { get; }

    /// <summary>O formulário da revisão, enquanto revê; <c>null</c> fora dela.</summary>
    public HeavyActionForm? Form { get; private set; }

    /// <summary>O aviso em texto puro, para staging e leitor de tela.</summary>
    public string StateShown => _state.Text;

    public override void _Ready() => Sync();

    // ------------------------------------------------------------------ os textos

    private bool Portuguese => _shell.Localizer.Locale.StartsWith("pt", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>O número em quanta, como o jogador o lia: o inteiro puro num item de
    /// inteiro, <c>.</c>0 com grupos de milhar em ``ValueKind.Cro``.</summary>
    private string Amount(SummaryItem item, long quanta) =>
        _shell.Text(AdminTransparency.AmountText(item, quanta));

    // ------------------------------------------------------------------ as ações

    private async Task SaveAsync()
    {
        // Loading is cleared after the await whatever the outcome. A later Sync also sets it from
        // view.Saving.
        Save.Loading = true;
        AppError? refusal = await _transparency.SaveTextAsync(En.Text, PtBr.Text);
        Save.Loading = false;
        // The saved message appears only when nothing was refused; otherwise the label is emptied.
        _state.Text = refusal is null ? _shell.Text(L.Admin.Transparency.Saved) : "";
    }

    /// <summary>A revisão: os textos como vão ser publicados, uma só vez, depois a ação
    /// pesada. A revisão é local e está sempre liberada — o botão de confirmar só aparece
    /// quando os dois textos estão preenchidos.</summary>
    private void OpenReview()
    {
        // The previous alert is dropped first, so at most one form alert exists.
        if (_formAlert is not null) { _editor.RemoveChild(_formAlert); _formAlert.QueueFree(); _formAlert = null; }
        // Only a summary that is still open can be published. Any other state returns without a
        // message.
        if (_transparency.View.Value.Current is not { Status: SummaryStatus.Draft } summary) return;

        // The texts are copied when the review opens, so the publish lambda sends these copies.
        // Edits made while the review is open are not published.
        string en = En.Text;
        string ptBr = PtBr.Text;
        // Only the first problem is shown, even when both texts fail.
        if (AdminTransparency.PublishProblems(en, ptBr) is [var problem, ..])
        {
            _formAlert = new KitAlert(AlertKind.Error, () => problem) { Name = "FormAlert" };
            _editor.AddChild(_formAlert);
            // Puts the alert just above the state label, not after it.
            _editor.MoveChild(_formAlert, _state.GetIndex());
            return;
        }

        string month = summary.Month;
        Form = new HeavyActionForm(
            _admin, AdminTransparency.PublishAction,
            () => L.Admin.Transparency.PublishTitle(month),
            () => L.Admin.Transparency.PublishEffect(month),
            () => L.Admin.Transparency.PublishAction(month),
            (heavy, cancel) => _transparency.PublishAsync(en, ptBr, heavy, cancel));
        // Keeps Form null whenever no review is running.
        Form.Done += () => Form = null;
        Form.Open(this);
    }

    // ------------------------------------------------------------------ as faces

    private void Clear(Container container)
    {
        // RemoveChild comes before QueueFree because QueueFree only frees at the end of the frame.
        // Without it, old children would stay laid out and would clash by name with the new ones.
        foreach (Node child in container.GetChildren())
        {
            container.RemoveChild(child);
            child.QueueFree();
        }
    }

    private static Label Hint(System.Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Caption, text, true);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }

    private void Sync()
    {
        TransparencyView view = _transparency.View.Value;
        // Sync runs from the reactor effect and from _Ready. This reference check turns a repeated
        // call with the same view object into a no-op, so the tree is only rebuilt when a new view
        // arrives.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;

        Clear(_months);
        Clear(_numbers);
        // The dictionaries are cleared with the nodes, so they never point at freed buttons or
        // labels.
        Months.Clear();
        Items.Clear();
        _editor.Visible = false;

        // A refusal replaces the whole screen: no months, numbers or editor.
        if (_transparency.Refusal is { } refusal)
        {
            _months.AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });
            return;
        }
        // The error alert does not return. The load state below decides whether anything else is
        // shown under it.
        if (view.Error is { } problem)
        {
            _months.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(problem.Code),
                (() => L.Common.Retry, () => _transparency.OpenAsync())) { Name = "Error" });
        }
        switch (view.Load)
        {
            case AdminLoad.Idle:
            case AdminLoad.Loading:
                _months.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case AdminLoad.Failed:
                // A mensagem acima disse por quê.
                return;
        }

        if (view.Summaries.Count == 0)
        {
            Label empty = KitText.Make(TextStyle.Caption, () => L.Admin.Transparency.Empty, true);
            empty.Name = "Empty";
            _months.AddChild(empty);
            return;
        }
        foreach (MonthlySummary summary in view.Summaries)
        {
            string month = summary.Month;
            // The selected month is drawn as Secondary and every other month as Ghost.
            var button = new KitButton(
                summary.Month == view.Selected ? ButtonKind.Secondary : ButtonKind.Ghost,
                () => summary.PublishedAt is { } at
                    ? L.Admin.Transparency.Published(month, at)
                    : L.Admin.Transparency.Draft(month))
            { Name = $"Month {month}", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            button.Pressed += () => _transparency.Select(month);
            // A repeated month label overwrites the entry here, while both buttons stay on screen.
            Months[month] = button;
            _months.AddChild(button);
        }

        if (view.Current is { } opened)
        {
            ShowNumbers(opened);
            ShowEditor(opened, view.Saving);
        }
    }

    private void ShowNumbers(MonthlySummary summary)
    {
        _numbers.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Transparency.NumbersTitle));
        _numbers.AddChild(Hint(() => L.Admin.Transparency.NumbersHint(summary.DraftedAt)));
        if (summary.Items.Count == 0)
        {
            Label none = KitText.Make(TextStyle.Caption, () => L.Admin.Transparency.NoItems, true);
            none.Name = "NoItems";
            _numbers.AddChild(none);
        }
        foreach (SummaryItem item in summary.Items)
        {
            // The name follows the locale each time the text is evaluated. Any locale starting
            // with pt in any case uses the Portuguese name.
            var line = KitText.Make(TextStyle.Caption, () => L.Admin.Transparency.Item(
                Portuguese ? item.NamePtBr : item.NameEn, item.Item,
                Amount(item, item.Given), Amount(item, item.Taken),
                Amount(item, item.CorrectionAdded), Amount(item, item.CorrectionRemoved)), true);
            line.Name = $"Item {item.Item}";
            // A repeated item code keeps only the last label in Items.
            Items[item.Item] = line;
            _numbers.AddChild(line);
        }
        SummaryCounts counts = summary.Counts;
        Label totals = KitText.Make(TextStyle.Caption, () =>
            L.Admin.Transparency.Counts(counts.Corrections, counts.Freezes, counts.Bans, counts.Suspensions, counts.Refunds), true);
        totals.Name = "Counts";
        _numbers.AddChild(totals);
    }

    private void ShowEditor(MonthlySummary summary, bool saving)
    {
        _editor.Visible = true;
        // O texto só vem do servidor quando o mês muda ou quando o estado muda de verdade (passar
        // a fechado); um save não descarta o que o administrador está escrevendo.
        if (_editing?.Month != summary.Month || _editing.Status != summary.Status)
        {
            // A missing text shows as an empty field.
            En.Text = summary.TextEn ?? "";
            PtBr.Text = summary.TextPtBr ?? "";
            _state.Text = "";
        }
        _editing = summary;

        // A closed summary is read-only: fields locked and both buttons hidden.
        bool closed = summary.Status == SummaryStatus.Published;
        En.Editable = !closed;
        PtBr.Editable = !closed;
        Save.Visible = !closed;
        Publish.Visible = !closed;
        Save.Loading = saving;
        if (closed)
        {
            // The final notice replaces any earlier state text, including the saved message.
            _state.Text = _shell.Text(L.Admin.Transparency.Final);
        }
    }
}
