/*
 * Data for a maintenance banner with a start time, and a maintenance screen whose end time is
 * optional.
 */
using AlteTor.Localization;

namespace AlteTor.App.Shell;

public sealed record MaintenanceBanner(string WindowId, DateTimeOffset StartsAt, Msg Text, string Message);

public sealed record MaintenanceScreen(Msg Title, DateTimeOffset? Until, string Message);
