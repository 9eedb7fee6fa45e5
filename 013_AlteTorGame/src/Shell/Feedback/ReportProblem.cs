using System;
using AlteTor.App.Feedback;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Кнопка сообщения о проблеме в ошибке становится призывом к действию,
/// неизвестная ошибка уходит с кодом: без него ответить на письмо нечем.
/// </summary>
public static class ReportProblem
{
    /// <summary>Оборачивает ошибку операции в сообщение о проблемах с преднабором.</summary>
    public static KitButton Button(ShellContext shell, Func<string?> code)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(code);

        var button = new KitButton(ButtonKind.Ghost, () => L.Common.ReportProblem, Icon.Feedback)
        {
            Name = "ReportProblem",
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin,
        };
        // The code is read when the button is pressed, not when it is built, so a press always
        // uses the latest error.
        button.Pressed += () => shell.OpenFeedback(OriginOf(code()));
        return button;
    }

    /// <summary>Код ошибки выбирает бланк, без кода идёт общий отзыв, с кодом сообщение о проблеме.</summary>
    public static FeedbackOrigin OriginOf(string? code)
    {
        // An empty code counts the same as null. It opens the general form, not a problem report
        // with a blank code.
        if (string.IsNullOrEmpty(code))
            return FeedbackOrigin.None;
        return FeedbackOrigin.ForError(code);
    }
}
