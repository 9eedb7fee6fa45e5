/*
 * Shows only an empty-state block with the attention texts, whose action opens a panel at the
 * stage.list address in the shell layout.
 */
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class AttentionPanel : PanelView
{
    protected override void Compose()
    {
        EmptyState empty = new();
        empty.Build(Shell, Icon.Attention, () => L.Panels.Attention.EmptyTitle, () => L.Panels.Attention.EmptyBody, () => L.Panels.Attention.EmptyAction, () => Shell.Layout.Open(PanelAddress.Create("stage.list")));
        Body.AddChild(empty);
    }
}
