using AlteTor.Workspace;

namespace AlteTor.App.Feedback;

/// <summary>
/// Группа вкладок таким, какой её видит пользователь: её код и роль, её вкладки в их порядке и её
/// активная вкладка.
/// </summary>
public sealed record GroupPlace(
    string Id,
    string Role,
    IReadOnlyList<PanelTabPlace> Tabs,
    string? Active)
{
    public static GroupPlace Of(TabGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Tabs are copied into a new list in group order, so later changes to the group do not
        // alter this record; Active is null when the group has none.
        return new GroupPlace(
            group.Id.ToString(),
            FactCodes.Of(group.Role),
            [.. group.Tabs.Select(tab => new PanelTabPlace(tab.Address.ToString(), tab.Pinned, tab.Preview))],
            group.Active?.Address.ToString());
    }
}

/// <summary>Вкладка группы: её адрес, закрепление и то, предпросмотр ли она, в порядке вывода.</summary>
public sealed record PanelTabPlace(string Address, bool Pinned, bool Preview);
