/*
 * Bundles the facts attached to each report into one record of seven parts; GameFacts carries the
 * game's build and runtime details.
 */
namespace AlteTor.App.Feedback;

/// <summary>
/// موضعٌ واحدٌ للحقائق التي ترافق كل تقرير.
/// </summary>
public sealed record FeedbackFacts(
    GameFacts        Game,
    SystemFacts      System,
    HardwareFacts    Hardware,
    ScreenFacts      Screens,
    SettingsFacts    Settings,
    PerformanceFacts Performance,
    NetworkFacts     Network);

/// <summary>
/// DataVersion alone may be null.
/// </summary>
public sealed record GameFacts(
    string Version,
    string Channel,
    string Commit,
    string BuiltAt,
    string? DataVersion,
    string Language,
    double UptimeSeconds);
