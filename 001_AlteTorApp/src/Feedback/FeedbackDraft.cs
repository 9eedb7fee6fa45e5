using AlteTor.Api.Feedback;

namespace AlteTor.App.Feedback;

/// <summary>
/// عقد مسودة Feedback. المعرفات ولغات الأسباب أسماء ثابتة على الخادم؛ العنوان والوصف نصّان حرّان بلغة المرسل.
/// </summary>
public sealed record FeedbackDraft(
    FeedbackKind? Kind,
    string        Summary,
    string        Description,
    string        ReplyEmail,
    IReadOnlyList<FeedbackShot>  Shots,
    FeedbackOrigin               Origin)
{
    /// <summary>
    /// Shared blank instance with no Kind, empty texts and no shots, so IsBlank holds for it.
    /// </summary>
    public static FeedbackDraft Empty { get; } = new(null, "", "", "", Array.Empty<FeedbackShot>(), FeedbackOrigin.None);

    /// <summary>هل ابتدأ المرسل بكتابة تقرير؟</summary>
    public bool HasUnsentWork => Summary.Trim().Length > 0 || Description.Trim().Length > 0
                              || ReplyEmail.Trim().Length > 0 || Shots.Any(shot => !shot.Edits.Equals(ShotEdits.None));

    /// <summary>مسودة فارغة محضًا يمكن استبدالها دون استئذان.</summary>
    public bool IsBlank => Kind is null && Summary.Trim().Length == 0
                        && Description.Trim().Length == 0 && ReplyEmail.Trim().Length == 0
                        && !Shots.Any(shot => !shot.Edits.Equals(ShotEdits.None));

    /// <summary>انطباع واحدٍ يستبدل ما سبقه ولا يُمزج؛ الفارغ لا يكتب فوق عملٍ من مسودة محفوظة.</summary>
    public FeedbackDraft From(FeedbackOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(origin);

        // A None origin returns this draft unchanged, so a saved Kind and Origin survive. Any
        // other origin replaces both outright rather than merging, and the texts and shots are
        // kept.
        return origin.IsNone ? this : this with { Kind = origin.Kind, Origin = origin };
    }
}
