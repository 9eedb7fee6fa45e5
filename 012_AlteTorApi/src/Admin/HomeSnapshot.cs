using AlteTor.Api.Auth;

namespace AlteTor.Api.Admin;

/// <summary>
/// One block's answer. Same shape everywhere. A block that can be read says so; a block that
/// cannot says why in one short sentence (<see cref="Refusal"/>). There is no third option: no
/// placeholder count, no hollow space, no error page.
/// </summary>
public sealed record AdminHomeItem(
    string Kind,
    AdminHomeBlock Block,
    string Permission,
    AdminHomeItemState State,
    bool Attention,
    long? Count,
    string Text,
    DateTimeOffset? At,
    string? Refusal);

/// <summary>The whole home screen: every block the caller owns, the one irreversibility rule, and when it was read.</summary>
public sealed record AdminHomeSnapshot(
    IReadOnlyList<AdminHomeItem> Items,
    HeavyActionRule Rule,
    DateTimeOffset ReadAt);
