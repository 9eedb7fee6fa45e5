namespace AlteTor.App.Notifications;

/// <summary>A notice's severity.</summary>
public enum NoticeLevel { Info, Success, Warning, Error }

/// <summary>What a notice is about; drives the rail grouping and the list icon.</summary>
public enum NotificationCategory
{
    /// <summary>
    /// Conditions is the zero value, so an unset category falls under Conditions.
    /// </summary>
    Conditions, Production, Ships, Exchange, Messages, Account, Premium, Team, Updates, Server,
}
