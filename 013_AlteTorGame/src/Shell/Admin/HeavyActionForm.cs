/*
 * Builds a modal dialog for a heavy admin action that collects a reason, a link, an optional typed
 * target and a confirmation code. Each field's rule copies its value into one HeavyActionDraft and
 * returns that draft's problem, so the draft is the state shared by the fields and the send step.
 * The action button is tied to SendAsync through KitForm; SendAsync then either closes the dialog
 * and raises Done or shows an error alert.
 */
using AlteTor.App.Admin;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// Форма тяжёлого действия (§33.13): причина, ссылка, код двухфакторки.
public sealed class HeavyActionForm
{
    /// <summary>
    /// Holds the typed values and decides readiness, validity and whether a target or code is
    /// needed.
    /// </summary>
    readonly HeavyActionDraft _draft;
    readonly Func<HeavyActionRequest, CancellationToken, Task> _send;
    readonly KitForm _form;
    readonly VBoxContainer _content;
    KitAlert? _alert;

    public HeavyActionForm(AdminMode admin, HeavyAction action, Func<UiText> title,
        Func<UiText> effect, Func<UiText> actionLabel,
        Func<HeavyActionRequest, CancellationToken, Task> send)
    {
        ArgumentNullException.ThrowIfNull(admin);
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(effect);
        _draft = new HeavyActionDraft(action, admin);
        _send = send ?? throw new ArgumentNullException(nameof(send));

        _content = new VBoxContainer { Name = "HeavyAction",
            ThemeTypeVariation = Variations.GapMd };
        // Последствия над полем, как у любой dangerous-модалки дизайн-системы.
        _content.AddChild(KitText.Make(TextStyle.Label, () => L.Admin.Heavy.Effect));
        var effectLabel = KitText.Make(TextStyle.Body, effect);
        effectLabel.Name = "Effect";
        _content.AddChild(effectLabel);
        // Irreversible actions get a danger-styled button; all others get a primary one.
        ActionButton = new KitButton(action.Irreversible ? ButtonKind.Danger : ButtonKind.Primary,
            actionLabel) { Name = "Act" };
        _form = new KitForm(ActionButton, SendAsync);

        Reason = new KitTextArea { Name = "Reason" };
        Add(() => L.Admin.Heavy.Reason, Reason,
            value => { _draft.Reason = value; return _draft.ReasonProblem(); },
            () => L.Admin.Heavy.ReasonHint(10));
        Link = new KitTextInput { Name = "Link" };
        Add(() => action.LinkRequired ? L.Admin.Heavy.LinkRequired : L.Admin.Heavy.Link, Link,
            value => { _draft.Link = value; return _draft.LinkProblem(); },
            () => L.Admin.Heavy.LinkHint);
        // The target field exists only when the draft asks for a typed target, so Target stays
        // null otherwise.
        if (_draft.NeedsTarget)
        {
            Target = new KitTextInput { Name = "Target" };
            Add(() => L.Admin.Heavy.Target(action.Target), Target,
                value => { _draft.TypedTarget = value; return _draft.TargetProblem(); });
        }
        Code = new KitTextInput { Name = "Code" };
        CodeField = Add(() => L.Admin.Heavy.Code, Code,
            value => { _draft.Code = value; return _draft.CodeProblem(); },
            () => action.Irreversible ? L.Admin.Heavy.CodeEvery : L.Admin.Heavy.CodeWindow);
        // The code field is built but stays hidden until the draft needs a code; SendAsync
        // re-checks this after each send.
        CodeField.Visible = _draft.NeedsCode;

        Dialog = new KitDialog(title, _content, [
            (new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel), DialogRole.Cancel),
            (ActionButton, DialogRole.Primary)
        ], true);
        // The dialog subscribes to admin.Cleared only while it is in the tree, so clearing admin
        // mode cancels an open dialog and a closed one holds no handler.
        Dialog.TreeEntered += () => admin.Cleared += Dialog.Cancel;
        Dialog.TreeExiting += () => admin.Cleared -= Dialog.Cancel;
    }

    public KitDialog Dialog { get; }
    public KitTextArea Reason { get; }
    public KitTextInput Link { get; }
    public KitTextInput? Target { get; }
    public KitTextInput Code { get; }
    public KitFormField CodeField { get; }
    /// Кнопка самого действия: действие идёт только по ней.
    public KitButton ActionButton { get; }
    public KitAlert? Alert => _alert;
    public event Action? Done;

    public void Open(Control owner)
    {
        Dialog.Open(owner);
        // Focus is deferred to idle time, so it runs after Open returns rather than inside
        // Dialog.Open.
        Callable.From(_form.FocusFirst).CallDeferred();
    }

    /// <summary>
    /// Fields are appended in call order, which sets both their on-screen order and their order in
    /// the form.
    /// </summary>
    KitFormField Add(Func<UiText> label, IKitField input, Func<string, Msg?>? rule,
        Func<UiText>? hint = null)
    {
        var field = new KitFormField(label, input, rule, hint);
        _content.AddChild(field);
        _form.Add(field);
        return field;
    }

    async Task SendAsync()
    {
        ShowError(null);
        // A draft that is not Ready leaves the dialog open without sending.
        if (!_draft.Ready) return;
        var error = await _draft.SendAsync(_send, CancellationToken.None);
        // The dialog may have been freed during the await; touching it afterwards would fail.
        if (!GodotObject.IsInstanceValid(Dialog)) return;
        // Код подтверждения запросили: поле показать и оставить то, что ввели. Действие
        // продолжится тем же нажатием, стоит код ввести и продолжить.
        CodeField.Visible = _draft.NeedsCode;
        Code.Text = _draft.Code;
        if (error is null)
        {
            Dialog.Close();
            Done?.Invoke();
            return;
        }
        ShowError(error);
        // A request for a code leaves the field empty, so focus moves there for the next press.
        if (CodeField.Visible && Code.Text.Length == 0) Code.GrabFocus();
    }

    /// <summary>
    /// A null error only clears the old alert; otherwise the new alert goes to index 0, above the
    /// effect text.
    /// </summary>
    void ShowError(AppError? error)
    {
        if (_alert is not null)
        {
            _content.RemoveChild(_alert);
            _alert.QueueFree();
            _alert = null;
        }
        if (error is null) return;
        var message = App.Entry.EntryMessages.Error(error);
        _alert = new KitAlert(AlertKind.Error, () => message) { Name = "Alert" };
        _content.AddChild(_alert);
        _content.MoveChild(_alert, 0);
    }
}
