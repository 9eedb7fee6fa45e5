namespace AlteTor.App.Feedback
{
    using AlteTor.Contracts;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    // The fact groups and place forms of the feedback form, serialized
    // through FeedbackJson with camel-case keys.

    /// <summary>
    /// What is being played. <paramref name="DataVersion"/> is null when
    /// the data version is absent or unreadable.
    /// </summary>
    public sealed record GameFacts(
        string Version,
        string Channel,
        string Commit,
        string BuiltAt,
        string? DataVersion,
        string Language,
        double UptimeSeconds);

    /// <summary>What the machine and OS are.</summary>
    public sealed record SystemFacts();

    /// <summary>Measured hardware figures. "Not provided" = null, never a
    /// fabricated value.</summary>
    public sealed record HardwareFacts(
        string Os,
        int CpuCores,
        double? RamGB,
        double? RamUsed,
        string? Cpu,
        string? CpuMaker,
        string? Gpu,
        string? GpuMaker,
        double? VramGB,
        string? Display,
        string? Os32Bit);

    /// <summary>Screens and pointer devices as reported.</summary>
    public sealed record ScreenFacts();

    /// <summary>Surface roster, active panel, overlay state, and any
    /// recorded plugin load errors, all as source facts.</summary>
    public sealed record SettingsFacts();

    /// <summary>Cost and pressure observations.</summary>
    public sealed record PerformanceFacts();

    /// <summary>Network + connection snapshot.</summary>
    public sealed record NetworkFacts();

    /// <summary>
    /// One location on the panel being fixed - a panel, tab, or group,
    /// identified by its panel-author id + role. Open object for plugin
    /// context.
    /// </summary>
    public sealed record FeedbackPlace(
        string Id,
        string Role,
        [property: JsonExtensionData] Dictionary<string, JsonElement>? Extra = null);

    /// <summary>
    /// One location in the minter's own chrome, identified by id + role.
    /// </summary>
    public sealed record OriginPlace(
        string Id,
        string Role);

    /// <summary>One tab strip on the built panel tree - its key, its
    /// current active tab, and the groups laid out on it.</summary>
    public sealed record PanelTabPlace(
        string Key,
        string Active,
        IReadOnlyList<GroupPlace> Groups);

    /// <summary>One group on a built panel tree - group-author id + role,
    /// plus its tab strips and the active tab (null when none).</summary>
    public sealed record GroupPlace(
        string Id,
        string Role,
        IReadOnlyList<PanelTabPlace> Tabs,
        string? Active);
}
