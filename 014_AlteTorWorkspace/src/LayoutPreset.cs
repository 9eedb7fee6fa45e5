namespace AlteTor.Workspace;

/// <summary>
/// A saved ordered arrangement of Tool Panel types.
/// </summary>
public sealed record PresetGroup(GroupRole Role,
    IReadOnlyList<PanelAddress> Addresses,
    double Weight = 1,
    LinkGroup Link = LinkGroup.A);

/// <summary>
/// A zone starts expanded unless Collapsed is set; Size is stored as given, unchecked.
/// </summary>
public sealed record PresetZone(ZoneSide Side, double Size,
    IReadOnlyList<PresetGroup> Groups,
    bool Collapsed = false);

public sealed record LayoutPreset(string Id, IReadOnlyList<PresetZone> Zones);
