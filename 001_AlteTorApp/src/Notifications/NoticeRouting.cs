using AlteTor.Localization;

namespace AlteTor.App.Notifications;

/// <summary>
/// Where the software makes itself heard about what happened. A notice
/// reaches the record first — nothing is lost for turning the volume down —
/// and reaches the player as well if the level allows.
/// </summary>
public static class NoticeRouting
{
    /// <summary>
    /// Any category value not listed throws, so each new category needs a title here.
    /// </summary>
    public static Msg Title(NotificationCategory category) => category switch
    {
        NotificationCategory.Conditions => L.Notifications.Category.Conditions,
        NotificationCategory.Production => L.Notifications.Category.Production,
        NotificationCategory.Ships      => L.Notifications.Category.Ships,
        NotificationCategory.Exchange   => L.Notifications.Category.Exchange,
        NotificationCategory.Messages   => L.Notifications.Category.Messages,
        NotificationCategory.Account    => L.Notifications.Category.Account,
        NotificationCategory.Premium    => L.Notifications.Category.Premium,
        NotificationCategory.Team       => L.Notifications.Category.Team,
        NotificationCategory.Updates    => L.Notifications.Category.Updates,
        NotificationCategory.Server     => L.Notifications.Category.Server,
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, null),
    };

    /// <summary>
    /// The destinations for a notice under a given settings, with do-not-disturb
    /// resolved. Failures toast even under do-not-disturb: they demand
    /// interaction the moment they arrive, and the record shows everything
    /// afterwards.
    /// </summary>
    public static (bool ToCentre, bool ToToast) Route(Notification notification, ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentNullException.ThrowIfNull(settings);

        var category = notification.Category;
        // An error overrides do-not-disturb only for a category that toasts. An error in a
        // category missing from NoticeToasts never toasts.
        var toToast = settings.NoticeToasts.Contains(category)
            && (!settings.DoNotDisturb || notification.Level == NoticeLevel.Error);

        // Filing depends only on NoticeCentre. Neither the level nor do-not-disturb changes it,
        // and a category left out of it is not filed at all.
        return (settings.NoticeCentre.Contains(category), toToast);
    }

    /// <summary>What interrupts out of the box: play's own news, and the
    /// server's.</summary>
    public static CategorySet DefaultToasts { get; } = CategorySet.Of(
        NotificationCategory.Conditions,
        NotificationCategory.Production,
        NotificationCategory.Ships,
        NotificationCategory.Exchange,
        NotificationCategory.Server);

    /// <summary>The centre files every category but Conditions.</summary>
    public static CategorySet DefaultCentre { get; } =
        CategorySet.Of(Enum.GetValues<NotificationCategory>())
            .With(NotificationCategory.Conditions, false);
}
