using AlteTor.Workspace;

namespace AlteTor.App.Selection;

/// <summary>
/// A selection reaching one group, with whatever raised it.
/// </summary>
public sealed record SelectionDelivery(LinkGroup Group, EntitySelection Selection, object? Source);
