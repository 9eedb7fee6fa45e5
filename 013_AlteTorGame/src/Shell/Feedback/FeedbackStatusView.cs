using AlteTor.Api.Feedback;
using AlteTor.App.Feedback;
using AlteTor.App.Theming;
using AlteTor.Api;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>
/// Текст и цвет статуса обратной связи общие для списка и детальной, иначе
/// колонка статуса и сама карточка расходятся и половина ревьюера думает,
/// что администратор видит другое, нежели пользователь.
/// </summary>
public static class FeedbackStatusView
{
    /// <summary>Статус текстом и цветом, точка обязана быть заметной цифры ей не хватает.</summary>
    public static HBoxContainer Make(FeedbackStatus? status)
    {
        var line = new HBoxContainer
        {
            Name = "Status",
            ThemeTypeVariation = Variations.GapXs,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter,
        };

        // A null status or any value not listed falls back to the info icon and colour. The
        // caption still comes from FeedbackTexts.Status for that value.
        var (icon, colour) = status switch
        {
            FeedbackStatus.Received => (Icon.Inbox, ThemeKeys.Info),
            FeedbackStatus.InAnalysis => (Icon.Clock, ThemeKeys.Warning),
            FeedbackStatus.Resolved => (Icon.Check, ThemeKeys.Positive),
            _ => (Icon.Info, ThemeKeys.Info),
        };
        line.AddChild(new KitIcon(icon, 16, colour));
        var label = KitText.Make(TextStyle.Caption, () => FeedbackTexts.Status(status));
        // The status word is never cut to an ellipsis. The row widens to fit the whole word.
        label.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        line.AddChild(label);
        return line;
    }
}
