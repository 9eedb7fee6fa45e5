using AlteTor.Api.Feedback;
using AlteTor.App.Entry;
using AlteTor.Localization;

using static AlteTor.Localization.L.Feedback.Form;

namespace AlteTor.App.Feedback;

/// <summary>
/// قواعد النموذج. منطقٌ نقيّ يرى النيّة، لا الحالة.
/// </summary>
public static class FeedbackRules
{
    /// <summary>يُعرَض العدّاد من هنا (ثمانون في المئة).</summary>
    public const double CounterFrom = 0.8;

    public static Msg? Kind(FeedbackKind? kind) => kind is null ? KindRequired : null;

    public static Msg? Summary(string value) => Text(value, FeedbackLimits.SummaryMax, SummaryRequired);

    public static Msg? Description(string value) => Text(value, FeedbackLimits.DescriptionMax, DescriptionRequired);

    /// <summary>
    /// تعليق الطلب؛ حدّه كحدّ الوصف لا كحدّ العنوان.
    /// </summary>
    public static Msg? Comment(string value) => Text(value, FeedbackLimits.CommentMax, L.Feedback.Detail.CommentRequired);

    /// <summary>بريد الردّ اختياريّ، لكن حين يُدوَّن يصدُق شكله — وإلّا وصل الردّ إلى صندوق لا يفتحه أحد.</summary>
    public static Msg? ReplyEmail(string value)
    {
        string text = (value ?? "").Trim();

        // Blank input is accepted; only non-empty trimmed text is format-checked.
        return text.Length == 0 ? null : EntryRules.Email(text);
    }

    /// <summary>
    /// في الثمانين في المئة فما فوق من الحدّ يُعرَض العدّاد — `ثمانون من خمسة آلاف` على حقلٍ فارغ كلامٌ زائد.
    /// </summary>
    public static Msg? Counter(string value, int max)
    {
        int length = (value ?? "").Trim().Length;

        // Shown from 80% of max: with 120 the counter appears at 96 characters, and with 5000 at
        // 4000.
        return length < max * CounterFrom ? null : L.Feedback.Form.Counter(length, max);
    }

    /// <summary>يبقى الزرّ منقوصًا من النيّة لا من الحالة؛ الخادم هو الحَكَم، فهذا حدٌّ يسبق شبكة زائرٍ ربّما أخطأ لا أكثر.</summary>
    public static bool CanSend(FeedbackDraft draft, bool anonymous)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The reply address can block sending only for anonymous senders. More than three shots
        // also blocks.
        return Kind(draft.Kind) is null && Summary(draft.Summary) is null
            && Description(draft.Description) is null
            && (!anonymous || ReplyEmail(draft.ReplyEmail) is null)
            && draft.Shots.Count <= FeedbackLimits.ImagesMax;
    }

    private static Msg? Text(string value, int max, Msg required)
    {
        int length = (value ?? "").Trim().Length;

        // Lengths are counted after trimming, so whitespace-only input counts as missing. TooLong
        // gets the excess: 125 characters against 120 reports 5.
        return length == 0 ? required : length <= max ? null : TooLong(max, length - max);
    }
}
