/*
 * A Godot admin panel that edits one roadmap node, a phase or an item, at a time, in English and
 * Brazilian Portuguese. While the view is in the tree, a reactor effect calls Sync, which rebuilds
 * the node selector from the loaded document whenever a new view object arrives. Picking a node
 * splits its key and fills the fields, and Save reads them back, sends a changed copy of the phase
 * or item and shows one result alert. Export hands the exported text to the Save delegate, which
 * by default opens a native save dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AlteTor.Api.Admin;
using AlteTor.App;
using AlteTor.App.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// Edição do roadmap: escolhe o nó, escreve nos dois idiomas e salva.
/// Exportar passa pelo diálogo nativo de salvar.
/// </summary>
public sealed partial class RoadmapEditorView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly AdminRoadmap _roadmap;
    private readonly Reactor _reactor;
    private readonly VBoxContainer _editor;
    private readonly Control _designRow;
    /// <summary>
    /// Lives only while the view is in the tree and is disposed on exit.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// Last view rendered; Sync compares by reference to skip unchanged views.
    /// </summary>
    private RoadmapView? _shown;
    /// <summary>
    /// At most one result alert is shown at a time; each save replaces it.
    /// </summary>
    private KitAlert? _alert;
    /// <summary>
    /// Null until the first Sync with a loaded document, and rebuilt on every Sync after that.
    /// </summary>
    private KitSelect? _target;

    public RoadmapEditorView(ShellContext shell, AdminRoadmap roadmap, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _roadmap = roadmap ?? throw new ArgumentNullException(nameof(roadmap));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Roadmap";
        // Defaults to the file dialog; replacing it sends exported text elsewhere.
        Save = SaveWithDialog;
        ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapMd;

        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // The same refusal also disables the Save button further down.
        if (_roadmap.Refusal is { } refusal)
            AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });

        Export = new KitButton(ButtonKind.Ghost, () => L.Admin.Roadmap.Export)
        {
            Name = "Export",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // When ExportText returns null, nothing is written.
        Export.Pressed += () =>
        {
            var text = _roadmap.ExportText();
            if (text is not null) Save(text);
        };
        AddChild(Export);

        _editor = new VBoxContainer
        {
            Name = "Editor",
            ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm,
        };
        AddChild(_editor);

        Status = new KitSelect(Statuses) { Name = "Status" };
        Design = new KitSelect(
            [
                new("decided", () => L.Admin.Roadmap.Decided),
                new("open", () => L.Admin.Roadmap.Open),
            ]
        )
        {
            Name = "Design",
        };
        TitleEn = new KitTextInput(() => L.Admin.Roadmap.TitleEn) { Name = "TitleEn" };
        TitlePtBr = new KitTextInput(() => L.Admin.Roadmap.TitlePtBr) { Name = "TitlePtBr" };
        TextEn = new KitTextArea(() => L.Admin.Roadmap.TextEn, 4) { Name = "TextEn" };
        TextPtBr = new KitTextArea(() => L.Admin.Roadmap.TextPtBr, 4) { Name = "TextPtBr" };
        // Hidden for phases, which Fill marks by passing a null design.
        _designRow = Design;

        // The order here is the on-screen order; the target selector is later inserted at index 0,
        // above Status.
        foreach (var field in new Control[] { Status, Design, TitleEn, TitlePtBr, TextEn, TextPtBr })
            _editor.AddChild(field);

        SaveButton = new KitButton(ButtonKind.Primary, () => L.Admin.Roadmap.Save)
        {
            Name = "Save",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        if (_roadmap.Refusal is { } refused)
        {
            SaveButton.Off = true;
            SaveButton.DisabledReason = () => refused;
        }
        // The task is discarded, so its result reaches the user only through the alert SaveAsync
        // adds.
        SaveButton.Pressed += () => _ = SaveAsync();
        _editor.AddChild(SaveButton);

        // Subscribing on tree entry and disposing on exit lets the view leave and re-enter the
        // tree; each entry also starts loading again.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            _ = _roadmap.OpenAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public override void _Ready()
    {
        // Once the same view has been shown, a repeated call returns early at the reference check.
        Sync();
    }

    public KitSelect? Target => _target;

    public KitSelect Status { get; }

    public KitSelect Design { get; }

    public KitTextInput TitleEn { get; }

    public KitTextInput TitlePtBr { get; }

    public KitTextArea TextEn { get; }

    public KitTextArea TextPtBr { get; }

    public KitButton SaveButton { get; }

    public KitButton Export { get; }

    /// <summary>
    /// Destino do texto exportado; por padrão, o diálogo nativo de salvar.
    /// O seam serve ao teste.
    /// </summary>
    public Action<string> Save { get; set; }

    /// <summary>
    /// Escolhe o nó a editar. O projetor o reconstrói do documento, então a
    /// chave do nó ("phase:id" ou "item:id") é a única identidade estável.
    /// </summary>
    public void Pick(string key)
    {
        // Does nothing until Sync has built the selector and a document is loaded.
        if (_target is null || _roadmap.View.Value.Document is not { } newDocument)
            return;

        _target.Selected = key;
        var (kind, id) = Split(key);
        // Any other kind, or a phase id with no match, falls through to the item search by id.
        if (kind == "phase" && newDocument.Phases.FirstOrDefault(phase => phase.Id == id) is { } selectedPhase)
        {
            Fill(selectedPhase.Status, null, selectedPhase.Title, selectedPhase.Summary);
            return;
        }

        if (Item(newDocument, id) is { } selectedItem)
            Fill(selectedItem.Status, selectedItem.Design, selectedItem.Title, selectedItem.Description);
    }

    private static (string Kind, string Id) Split(string key)
    {
        var colon = key.IndexOf(':', StringComparison.Ordinal);
        // Splits at the first colon: "item:a:b" gives ("item", "a:b"), and "abc" gives ("",
        // "abc").
        return colon < 0 ? ("", key) : (key[..colon], key[(colon + 1)..]);
    }

    /// <summary>
    /// Searches items across all phases in phase order and returns the first id match.
    /// </summary>
    private static RoadmapItemInfo? Item(RoadmapDocument document, string id) =>
        document.Phases.SelectMany(phase => phase.Items).FirstOrDefault(item => item.Id == id);

    private void Fill(
        RoadmapStatus status,
        RoadmapDesign? design,
        Bilingual title,
        Bilingual text
    )
    {
        Status.Selected = RoadmapFile.StatusWord(status);
        _designRow.Visible = design is not null;
        // For a phase the design is null, so "decided" is selected but its row stays hidden.
        Design.Selected = design is RoadmapDesign.Open ? "open" : "decided";
        TitleEn.Text = title.En;
        TitlePtBr.Text = title.PtBr;
        TextEn.Text = text.En;
        TextPtBr.Text = text.PtBr;
    }

    /// <summary>
    /// Any unknown word becomes Planned; the known words match the keys in Statuses.
    /// </summary>
    private static RoadmapStatus StatusOf(string word) =>
        word switch
        {
            "done" => RoadmapStatus.Done,
            "in-progress" => RoadmapStatus.InProgress,
            "next" => RoadmapStatus.Next,
            _ => RoadmapStatus.Planned,
        };

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Without a selected key or a loaded document, nothing is sent.
        if (_target?.Selected is not { } key || _roadmap.View.Value.Document is not { } document)
            return;

        var (kind, id) = Split(key);
        var title = new Bilingual(TitleEn.Text.Trim(), TitlePtBr.Text.Trim());
        var text = new Bilingual(TextEn.Text.Trim(), TextPtBr.Text.Trim());
        // Status.Value is the selected key from Statuses, mapped back through StatusOf.
        var status = StatusOf(Status.Value);

        AppError? error = null;
        // The with expression keeps the node's other fields and replaces only the edited ones.
        if (kind == "phase" && document.Phases.FirstOrDefault(phase => phase.Id == id) is { } phase)
            error = await _roadmap.SavePhaseAsync(phase with { Status = status, Title = title, Summary = text });
        else if (Item(document, id) is { } item)
        {
            error = await _roadmap.SaveItemAsync(
                item with
                {
                    Status = status,
                    Design = Design.Value == "open" ? RoadmapDesign.Open : RoadmapDesign.Decided,
                    Title = title,
                    Description = text,
                }
            );
        }

        // The await may outlast the view; a freed node must not be touched.
        if (!GodotObject.IsInstanceValid(this)) return;
        // The old alert is detached before it is freed, so it leaves the layout at once.
        if (_alert is not null)
        {
            _editor.RemoveChild(_alert);
            _alert.QueueFree();
            _alert = null;
        }
        // A null error means the save succeeded; otherwise the error code selects the localized
        // message.
        _alert = error is not null
            ? new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code)) { Name = "Error" }
            : new KitAlert(AlertKind.Success, () => L.Admin.Roadmap.Saved) { Name = "Saved" };
        _editor.AddChild(_alert);
    }

    private void SaveWithDialog(string text)
    {
        // Writes straight to the filesystem and suggests roadmap.json with a *.json filter.
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.SaveFile,
            Access = FileDialog.AccessEnum.Filesystem,
            CurrentFile = "roadmap.json",
            UseNativeDialog = true,
            Filters = ["*.json"],
        };
        // Both choosing a file and canceling free the dialog, so each export leaves none behind.
        dialog.FileSelected += path =>
        {
            File.WriteAllText(path, text);
            dialog.QueueFree();
        };
        dialog.Canceled += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void Sync()
    {
        var view = _roadmap.View.Value;
        // Only a new view object triggers a rebuild; a change inside the same object is not picked
        // up here.
        if (ReferenceEquals(view, _shown))
            return;

        // True on the first call and whenever the previous view had no document.
        var first = _shown?.Document is null;
        _shown = view;
        SaveButton.Loading = view.Sending;
        // Export stays disabled and the editor hidden until a document exists.
        Export.Off = view.Document is null;
        _editor.Visible = view.Document is not null;
        if (view.Document is not { } document)
            return;

        // Keys are rebuilt from ids, so the previous key reselects the same node in the new
        // selector.
        var previous = _target?.Selected;
        var nodes = new List<ChoiceOption>();
        foreach (var phase in document.Phases)
        {
            // Labels are lambdas, so they are rendered later in the shell's current language, as
            // phase code · title for phases and phase code › title for items.
            nodes.Add(new ChoiceOption($"phase:{phase.Id}", () => UiText.Verbatim(phase.Code + " · " + BilingualTexts.TextIn(phase.Title, _shell))));
            foreach (var item in phase.Items)
                nodes.Add(new ChoiceOption($"item:{item.Id}", () => UiText.Verbatim(phase.Code + " › " + BilingualTexts.TextIn(item.Title, _shell))));
        }
        // The old selector is detached and freed before its replacement is added.
        if (_target is not null)
        {
            _editor.RemoveChild(_target);
            _target.QueueFree();
        }
        _target = new KitSelect(nodes, previous) { Name = "Target" };
        _target.Changed += () =>
        {
            if (_target.Selected is { } selected) Pick(selected);
        };
        _editor.AddChild(_target);
        _editor.MoveChild(_target, 0);
        // The fields are filled automatically only on the first load; later rebuilds keep whatever
        // the user has typed.
        if (first && nodes.Count > 0) Pick(nodes[0].Key);
    }

    /// <summary>
    /// Each key is the word StatusOf turns back into a RoadmapStatus.
    /// </summary>
    private static readonly IReadOnlyList<ChoiceOption> Statuses =
    [
        new("done", () => L.Admin.Roadmap.Status.Done),
        new("in-progress", () => L.Admin.Roadmap.Status.InProgress),
        new("next", () => L.Admin.Roadmap.Status.Next),
        new("planned", () => L.Admin.Roadmap.Status.Planned),
    ];
}
