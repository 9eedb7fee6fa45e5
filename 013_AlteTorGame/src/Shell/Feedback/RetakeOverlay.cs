using System;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Перешли снимать экран, а не отменили съёмку: пока человек не найдёт
/// окно приложения, ничего не происходит, а любая его клавиша возвращает
/// форму на место. Живёт поверх главного окна выше всех модалок, чтобы
/// ничьё меню не могло его перекрыть.
/// </summary>
public partial class RetakeOverlay : CanvasLayer
{
    /// <summary>
    /// Верхний предел ожидания отрисованного кадра: если событие FramePostDraw
    /// так и не пришло, снимок делается по истечении этого времени.
    /// </summary>
    private const double FrameWaitSeconds = 0.5;

    private Godot.Control _hidden = null!;
    private Action _take = null!;
    private PanelContainer _hint = null!;
    private Color _modulate;
    private bool _shooting;
    private double _waited;

    /// <summary>Идёт ли сейчас снятие: до него клавиша обычная отмена.</summary>
    public bool Shooting => _shooting;

    /// <summary>
    /// Прячет форму открывает цель и ждёт: снятие уйдёт именно в неё, потому
    /// что форма за другим окном ни кадра не отдала бы.
    /// </summary>
    public static RetakeOverlay Start(Godot.Control form, Action take)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(take);

        // The outermost holder found is hidden: the group first, then the overlay layer, then the
        // form itself.
        var hidden = GroupView.Holding(form) ?? KitOverlay.LayerOf(form) ?? form;
        var overlay = new RetakeOverlay
        {
            Name = "RetakeOverlay",
            Layer = 71,
            _hidden = hidden,
            _take = take,
            _modulate = hidden.Modulate,
        };
        // The original modulate was saved above. Finish or _ExitTree puts it back.
        hidden.Modulate = GamePalette.WithAlpha(hidden.Modulate, 0F);
        // The overlay is attached to the window, so it sits outside the subtree being made
        // transparent.
        form.GetWindow().AddChild(overlay);
        return overlay;
    }

    /// <summary>Строит ловушку кликов и подсказку.</summary>
    public override void _Ready()
    {
        var catcher = new Godot.Control
        {
            Name = "Catcher",
            MouseFilter = Godot.Control.MouseFilterEnum.Stop,
        };
        catcher.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        catcher.MouseDefaultCursorShape = Godot.Control.CursorShape.Cross;
        AddChild(catcher);

        _hint = new PanelContainer
        {
            Name = "Hint",
            ThemeTypeVariation = Variations.PanelToast,
        };
        _hint.AddChild(KitText.Make(TextStyle.Body, () => L.Feedback.Form.RetakeHint));
        _hint.SetAnchorsPreset(Godot.Control.LayoutPreset.CenterTop);
        _hint.GrowHorizontal = Godot.Control.GrowDirection.Both;
        _hint.Position = new(0, 24);
        catcher.AddChild(_hint);
    }

    /// <summary>
    /// Esc отменяет снятие и возвращает форму. Клик или любая клавиша, кроме
    /// модификаторов, делают снимок. Прочие события клавиш и кнопок мыши
    /// съедаются здесь, чтобы до формы не дошёл ни один чужой шорткат.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Once shooting starts, every event is swallowed, including Esc. A shot in progress can no
        // longer be cancelled.
        if (_shooting)
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        switch (@event)
        {
            // Echo is excluded so a held key acts once. The key is consumed before branching, so
            // Esc and modifiers also never reach the form.
            case InputEventKey { Pressed: true, Echo: false } key:
                GetViewport().SetInputAsHandled();
                if (key.Keycode == Key.Escape)
                    Finish(take: false);
                else if (!IsModifier(key.Keycode))
                    Shoot();
                break;
            case InputEventMouseButton { Pressed: true }:
                GetViewport().SetInputAsHandled();
                Shoot();
                break;
            // This case must stay after the two above. It only gets the releases, echoes and
            // events those cases rejected.
            case InputEventKey or InputEventMouseButton:
                // Отпускание, повтор и модификаторы ничего не делают, но и дальше не идут.
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    /// <summary>Хватило ли ожидания, если кадра снятия так и нет.</summary>
    public override void _Process(double delta)
    {
        // This is the fallback if FramePostDraw never fires. _waited only grows while shooting, so
        // 0.5 s is counted from Shoot.
        if (_shooting && (_waited += delta) >= FrameWaitSeconds)
            Finish(take: true);
    }

    /// <summary>Не оставить экран пустым и не прятать форму навечно.</summary>
    public override void _ExitTree()
    {
        // The handler is also removed here. If the overlay is freed without Finish, the engine
        // event would otherwise still hold it.
        RenderingServer.FramePostDraw -= OnFrameDrawn;
        if (GodotObject.IsInstanceValid(_hidden))
            _hidden.Modulate = _modulate;
    }

    private void Shoot()
    {
        _shooting = true;
        // Подсказка в кадр не входит: снимается то, ради чего открыто окно.
        _hint.Visible = false;
        // The handler is subscribed only after the hint is hidden, so the frame that triggers the
        // shot no longer has it.
        RenderingServer.FramePostDraw += OnFrameDrawn;
    }

    /// <summary>
    /// The call is deferred so Finish runs in the main loop, not inside the draw callback.
    /// </summary>
    private void OnFrameDrawn() => CallDeferred(MethodName.AfterFrame);

    private void AfterFrame()
    {
        if (_shooting)
            Finish(take: true);
    }

    private void Finish(bool take)
    {
        // The frame callback and the timeout can both arrive. After the first QueueFree, later
        // calls are dropped, so _take runs at most once.
        if (IsQueuedForDeletion())
            return;

        _shooting = false;
        RenderingServer.FramePostDraw -= OnFrameDrawn;
        // _take runs while the form is still transparent. Restoring it first would put the form
        // into the capture.
        if (take)
            _take();
        if (GodotObject.IsInstanceValid(_hidden))
            _hidden.Modulate = _modulate;
        QueueFree();
    }

    /// <summary>Клавиша модификатора к действию не ведёт.</summary>
    private static bool IsModifier(Key key) =>
        key is Key.Shift or Key.Ctrl or Key.Alt or Key.Meta or Key.Capslock;
}
