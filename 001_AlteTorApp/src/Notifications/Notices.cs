namespace AlteTor.App.Notifications;

/// <summary>
/// How the software makes itself heard. Every notice goes to the record the
/// player can consult; a notice may also interrupt, and whether it does is a
/// choice the player makes for each category.
/// </summary>
public sealed class Notices
{
    private readonly Func<ClientSettings> _settings;

    public Notices(Func<ClientSettings> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _settings = settings;
    }

    /// <summary>The record the player reads from the header and the centre.</summary>
    public NotificationCenter Centre { get; } = new();

    public event Action<Notification>? Toasted;

    /// <summary>
    /// A notice that must reach the screen: an account being signed out,
    /// a connection that will not be kept, the installation telling the
    /// client to stop. The toast level does not apply; only do-not-disturb
    /// holds it back.
    /// </summary>
    public void Announce(Notification notification)
    {
        // The settings are read once, so filing and toasting follow the same snapshot.
        var settings = _settings();

        if (NoticeRouting.Route(notification, settings).ToCentre)
        {
            Centre.Add(notification);
        }

        // Unlike Route, this ignores the category's toast choice. Under do-not-disturb it holds
        // back even an error.
        if (!settings.DoNotDisturb)
        {
            Toasted?.Invoke(notification);
        }
    }

    /// <summary>
    /// Files the notice, and toasts it if the current settings allow.
    /// Deciding which is play's business: this layer does not know the open
    /// menus, so do-not-disturb is the strongest it can honour here.
    /// </summary>
    public void Post(Notification notification)
    {
        // Follows Route both ways, so an error toasts under do-not-disturb when its category
        // toasts.
        var (toCentre, toToast) = NoticeRouting.Route(notification, _settings());

        if (toCentre)
        {
            Centre.Add(notification);
        }

        if (toToast)
        {
            Toasted?.Invoke(notification);
        }
    }
}
