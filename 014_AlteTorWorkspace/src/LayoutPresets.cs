/*
 * Defines the fixed workspace layouts as static data. Each LayoutPreset has a name and a list of
 * zones, and each zone has a side, a width, a list of panel groups and a flag. Each group has a
 * role, an ordered set of panel addresses, an integer and a link group. Addresses turns the dotted
 * panel texts into PanelAddress values, and the All and Admin lists gather the ordinary and admin
 * presets for callers that iterate them.
 */
namespace AlteTor.Workspace;

using System.Collections.Generic;
using System.Linq;

public static class LayoutPresets
{
    /// <summary>
    /// Parses each text with PanelAddress.Create and keeps the given order, so the first address
    /// named stays first in its group. If Create throws for a text, the failure appears when the
    /// class is first touched, because every preset is built by a static initialiser.
    /// </summary>
    private static PanelAddress[] Addresses(params string[] texts)
        => texts.Select(text => PanelAddress.Create(text)).ToArray();

    public static LayoutPreset Explore { get; } = new(
        "explore",
        [
            new PresetZone(ZoneSide.Right, 380, [
                new PresetGroup(GroupRole.Inspector, Addresses("stage.list", "attention"), 1, LinkGroup.A),
            ], false),
        ]);

    /// <summary>
    /// Both groups share link group A. The inspector group gets 3 and the queue group 2 as the
    /// integer argument, the same 3-and-2 split that Trade and AdminEconomy use.
    /// </summary>
    public static LayoutPreset Produce { get; } = new(
        "produce",
        [
            new PresetZone(ZoneSide.Right, 600, [
                new PresetGroup(
                    GroupRole.Inspector,
                    Addresses("base"),
                    3,
                    LinkGroup.A),
                new PresetGroup(
                    GroupRole.None,
                    Addresses("production.queues"),
                    2,
                    LinkGroup.A),
            ], false),
        ]);

    public static LayoutPreset Trade { get; } = new(
        "trade",
        [
            new PresetZone(ZoneSide.Right, 640, [
                new PresetGroup(
                    GroupRole.Inspector,
                    Addresses("exchange.book", "exchange.chart"),
                    3,
                    LinkGroup.A),
                new PresetGroup(
                    GroupRole.None,
                    Addresses("exchange.order", "orders"),
                    2,
                    LinkGroup.A),
            ], false),
        ]);

    /// <summary>
    /// The only preset with two zones, one on each side. The left zone stacks the fleet and route
    /// planning groups, and the right zone is the only one in this class built with its final flag
    /// set to true.
    /// </summary>
    public static LayoutPreset Logistics { get; } = new(
        "logistics",
        [
            new PresetZone(ZoneSide.Left, 420, [
                new PresetGroup(GroupRole.None, Addresses("fleet"), 1, LinkGroup.A),
                new PresetGroup(GroupRole.None, Addresses("route.plan"), 1, LinkGroup.A),
            ], false),
            new PresetZone(ZoneSide.Right, 380, [
                new PresetGroup(GroupRole.Inspector, Addresses("attention"), 1, LinkGroup.A),
            ], true),
        ]);

    /// <summary>
    /// Static property initialisers run in textual order, so this list must stay below the four
    /// presets it names; moved above them, it would capture null entries. The admin presets are
    /// left out here and gathered in Admin instead.
    /// </summary>
    public static IReadOnlyList<LayoutPreset> All { get; } = [Explore, Produce, Trade, Logistics];

    public static LayoutPreset AdminOverview { get; } = new(
        "adminOverview",
        [
            new PresetZone(ZoneSide.Right, 420, [
                new PresetGroup(GroupRole.Inspector, Addresses("admin.home"), 1, LinkGroup.A),
            ], false),
        ]);
    public static LayoutPreset AdminFeedback { get; } = new(
        "adminFeedback",
        [
            new PresetZone(ZoneSide.Right, 640, [
                new PresetGroup(GroupRole.Inspector, Addresses("admin.feedback"), 1, LinkGroup.A),
            ], false),
        ]);
    public static LayoutPreset AdminEconomy { get; } = new(
        "adminEconomy",
        [
            new PresetZone(ZoneSide.Right, 640, [
                new PresetGroup(GroupRole.Inspector, Addresses("admin.ledger"), 3, LinkGroup.A),
                new PresetGroup(GroupRole.None, Addresses("admin.ledger.check"), 2, LinkGroup.A),
            ], false),
        ]);
    public static LayoutPreset AdminModeration { get; } = new(
        "adminModeration",
        [
            new PresetZone(ZoneSide.Right, 600, [
                new PresetGroup(GroupRole.Inspector, Addresses("admin.moderation"), 1, LinkGroup.A),
            ], false),
        ]);
    public static LayoutPreset AdminOperations { get; } = new(
        "adminOperations",
        [
            new PresetZone(ZoneSide.Right, 560, [
                new PresetGroup(GroupRole.Inspector,
                    Addresses("admin.status", "admin.releases", "admin.maintenance"),
                    1, LinkGroup.A),
            ], false),
        ]);
    /// <summary>
    /// Declared after the five admin presets for the same initialisation-order reason as All.
    /// </summary>
    public static IReadOnlyList<LayoutPreset> Admin { get; } = [
        AdminOverview,
        AdminFeedback,
        AdminEconomy,
        AdminModeration,
        AdminOperations,
    ];
}
