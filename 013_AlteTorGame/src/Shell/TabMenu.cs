/*
 * Builds and runs the right-click menu for one tab. Build adds the root PopupMenu and its three
 * submenus as child nodes and sends every pressed id to Run. Open calls Fill, which stores the tab
 * and rebuilds the items from the current layout, then shows the menu. Run decodes the id by
 * range: fixed commands 1–9 and 20–23, zones 10–13, link groups 30–34, indexes into _groups from
 * 100 and into _windows from 1000. These two lists are filled by FillMoveTo, so an index id is
 * only meaningful against the most recent Fill.
 */
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell
{
	public partial class TabMenu : Node
	{
		/// <summary>
		/// Public copies of the item ids, so other code can call Run with the same values the menu
		/// produces.
		/// </summary>
		public static class Items
		{
			public const int Close = CloseId;

			public const int CloseOthers = CloseOthersId;

			public const int CloseOfType = CloseOfTypeId;

			public const int Pin = PinId;

			public const int Float = FloatId;

			public const int NewWindow = NewWindowId;

			public const int ReturnToMain = ReturnId;

			public const int SplitRight = SplitRightId;

			public const int CopyLink = CopyLinkId;

			/// <summary>
			/// MoveLeft is id 10 and MoveBottom is id 13, which Run casts to ZoneSide 0 and 3.
			/// </summary>
			public const int MoveLeft = ZoneBase;

			public const int MoveBottom = ZoneBase + 3;

			public static int Link(LinkGroup link)
			{
				return LinkBase + (int)link;
			}

			/// <summary>
			/// The index is a position in _groups from the last Fill; e.g. IntoGroup(1) is id 101.
			/// </summary>
			public static int IntoGroup(int index)
			{
				return GroupBase + index;
			}

			public static int IntoWindow(int index)
			{
				return WindowBase + index;
			}
		}

		private const int CloseId = 1;

		private const int CloseOthersId = 2;

		private const int CloseRightId = 3;

		private const int CloseAllId = 4;

		private const int PinId = 5;

		private const int FloatId = 6;

		private const int MaximizeId = 7;

		private const int CloseOfTypeId = 8;

		private const int NewWindowId = 9;

		private const int ReturnId = 20;

		private const int CopyLinkId = 21;

		private const int SplitRightId = 22;

		private const int SplitDownId = 23;

		/// <summary>
		/// Run tests these bases from the highest down (1000, 100, 30, 10), so the ranges must stay
		/// ordered and must not overlap.
		/// </summary>
		private const int LinkBase = 30;

		private const int ZoneBase = 10;

		private const int GroupBase = 100;

		private const int WindowBase = 1000;

		private readonly PopupMenu _menu = new PopupMenu();

		private readonly PopupMenu _zones = new PopupMenu();

		private readonly PopupMenu _split = new PopupMenu();

		private readonly PopupMenu _links = new PopupMenu();

		/// <summary>
		/// Entry i belongs to the menu id GroupBase + i; _windows uses WindowBase + i in the same
		/// way.
		/// </summary>
		private readonly List<GroupId> _groups = new List<GroupId>();

		private readonly List<WindowId> _windows = new List<WindowId>();

		private ShellContext? _shell;

		private PanelId _tab;

		public PanelId Tab => _tab;

		public void Build(ShellContext shell)
		{
			_shell = shell;
			base.Name = "TabMenu";
			_menu.Name = "Menu";
			_zones.Name = "Zones";
			_split.Name = "Split";
			_links.Name = "Links";
			// The submenus are children of the root menu because AddSubmenuNodeItem in Godot
			// requires the submenu node to be a child of that PopupMenu.
			_menu.AddChild(_zones, forceReadableName: false, InternalMode.Disabled);
			_menu.AddChild(_split, forceReadableName: false, InternalMode.Disabled);
			_menu.AddChild(_links, forceReadableName: false, InternalMode.Disabled);
			AddChild(_menu, forceReadableName: false, InternalMode.Disabled);
			// NewWindowId appears in both the root menu and the zones submenu; both reach the same
			// branch of Run.
			_menu.IdPressed += delegate(long id)
			{
				Run((int)id);
			};
			_zones.IdPressed += delegate(long id)
			{
				Run((int)id);
			};
			_split.IdPressed += delegate(long id)
			{
				Run((int)id);
			};
			_links.IdPressed += delegate(long id)
			{
				Run((int)id);
			};
		}

		public void Open(PanelId tab, Vector2 screenPosition)
		{
			if (Fill(tab))
			{
				// A zero-size rectangle places the popup's corner at the given screen point.
				_menu.Popup(new Rect2I((Vector2I)screenPosition, Vector2I.Zero));
			}
		}

		public bool Fill(PanelId tab)
		{
			// The tab is stored even when Fill returns false; in that case the menu is not
			// cleared, so it keeps its previous items.
			_tab = tab;
			WindowLayout layout = _shell.Layout;
			Tab openTab = layout.Tab(tab);
			TabGroup tabGroup = layout.GroupOf(tab);
			if (openTab == null || tabGroup == null)
			{
				return false;
			}
			_menu.Clear();
			_menu.AddItem(_shell.Text(L.Tab.Close), CloseId, (Key)KeyModifierMask.MaskCmdOrCtrl | Key.W);
			// Close is greyed out for a pinned tab.
			_menu.SetItemDisabled(_menu.GetItemIndex(CloseId), openTab.Pinned);
			_menu.AddItem(_shell.Text(L.Tab.CloseOthers), CloseOthersId);
			_menu.AddItem(_shell.Text(L.Tab.CloseRight), CloseRightId);
			_menu.AddItem(_shell.Text(L.Tab.CloseOfType), CloseOfTypeId);
			_menu.AddItem(_shell.Text(L.Tab.CloseAll), CloseAllId);
			_menu.AddSeparator();
			_menu.AddItem(_shell.Text(openTab.Pinned ? L.Tab.Unpin : L.Tab.Pin), PinId);
			// For a preview tab the Pin item is relabelled Keep, and Run's PinId branch then calls
			// KeepPreview instead of toggling the pin.
			if (openTab.Preview)
			{
				_menu.SetItemText(_menu.GetItemIndex(PinId), _shell.Text(L.Tab.Keep));
			}
			_menu.AddItem(_shell.Text(L.Tab.Float), FloatId);
			_menu.AddItem(_shell.Text(L.Tab.MoveToNewWindow), NewWindowId);
			if (!_shell.IsMain)
			{
				_menu.AddItem(_shell.Text(L.Window.ReturnToMain), ReturnId);
			}
			FillMoveTo(tabGroup.Id);
			_menu.AddSubmenuNodeItem(_shell.Text(L.Tab.MoveTo), _zones);
			_split.Clear();
			_split.AddItem(_shell.Text(L.Tab.SplitRight), SplitRightId);
			_split.AddItem(_shell.Text(L.Tab.SplitDown), SplitDownId);
			_menu.AddSubmenuNodeItem(_shell.Text(L.Tab.Split), _split);
			// ItemCount - 1 is the Split submenu item just added; it is disabled when the group
			// has fewer than two tabs or floats.
			_menu.SetItemDisabled(_menu.ItemCount - 1, tabGroup.Tabs.Count < 2 || layout.FloatingOf(tabGroup.Id) != null);
			_menu.AddSeparator();
			_menu.AddItem(_shell.Text((layout.MaximizedGroupId == tabGroup.Id) ? L.Tab.Restore : L.Tab.Maximize), MaximizeId);
			_menu.AddItem(_shell.Text(L.Tab.CopyLink), CopyLinkId);
			// The link-group submenu is added only when the tab's address is linkable.
			if (PanelCatalog.Follows(openTab.Address).Linkable)
			{
				LinkItems.Fill(_links, _shell, LinkBase, tabGroup.LinkGroup);
				_menu.AddSubmenuNodeItem(_shell.Text(L.Link.Group), _links);
			}
			return true;
		}

		public IReadOnlyList<string> ItemTexts()
		{
			List<string> list = new List<string>();
			for (int i = 0; i < _menu.ItemCount; i++)
			{
				list.Add(_menu.GetItemText(i));
			}
			return list;
		}

		private void FillMoveTo(GroupId own)
		{
			_zones.Clear();
			_zones.AddItem(_shell.Text(L.Zone.Left), ZoneBase);
			_zones.AddItem(_shell.Text(L.Zone.Right), ZoneBase + 1);
			_zones.AddItem(_shell.Text(L.Zone.Top), ZoneBase + 2);
			_zones.AddItem(_shell.Text(L.Zone.Bottom), ZoneBase + 3);
			_groups.Clear();
			// Skips the tab's own group and any group with no active tab; the separator is added
			// before the first group that is listed.
			foreach (TabGroup group in _shell.Layout.Groups)
			{
				if (group.Id == own)
				{
					continue;
				}
				PanelId? activeId = group.ActiveId;
				if (activeId.HasValue)
				{
					PanelId active = activeId.GetValueOrDefault();
					if (_groups.Count == 0)
					{
						_zones.AddSeparator();
					}
					// The id uses the count before Add, so with two listed groups the ids are 100
					// and 101, matching _groups[0] and _groups[1].
					_zones.AddItem(_shell.Text(L.Tab.IntoGroup(_shell.TitleOf(_shell.Layout, active))), GroupBase + _groups.Count);
					_groups.Add(group.Id);
				}
			}
			_windows.Clear();
			// This separator is added even when no other window gets listed.
			_zones.AddSeparator();
			foreach (AlteTor.Workspace.WorkspaceWindow window in _shell.Workspace.Windows)
			{
				// The current window is left out.
				if (!(window.Id == _shell.Window.Id))
				{
					string text = ((!window.IsMain) ? _shell.Text(L.Tab.IntoWindow(_shell.WindowName(window))) : _shell.Text(L.Tab.MainWindow));
					_zones.AddItem(text, WindowBase + _windows.Count);
					_windows.Add(window.Id);
				}
			}
			_zones.AddItem(_shell.Text(L.Tab.NewWindow), NewWindowId);
		}

		public void Run(int id)
		{
			WindowLayout layout = _shell.Layout;
			Tab tab = layout.Tab(_tab);
			if (tab == null)
			{
				return;
			}
			if (id >= WindowBase)
			{
				// An index past the current list is ignored instead of throwing.
				if (id - WindowBase < _windows.Count)
				{
					MoveToWindow(_windows[id - WindowBase]);
				}
				return;
			}
			if (id >= GroupBase)
			{
				if (id - GroupBase < _groups.Count)
				{
					// Passes int.MaxValue as the index inside the chosen group.
					_shell.Workspace.MoveTab(_tab, _shell.Window.Id, new TabPlace.InGroup(_groups[id - GroupBase], int.MaxValue));
				}
				return;
			}
			if (id >= LinkBase)
			{
				// Only ids 30 to 34 count as link groups; 35 to 99 do nothing.
				if (id <= 34)
				{
					TabGroup linkedGroup = layout.GroupOf(_tab);
					if (linkedGroup != null)
					{
						layout.SetLinkGroup(linkedGroup.Id, (LinkGroup)(id - LinkBase));
					}
				}
				return;
			}
			// Ids 10 to 13 become ZoneSide values 0 to 3.
			if (id >= ZoneBase && id < 14)
			{
				layout.MoveToZone(_tab, (ZoneSide)(id - ZoneBase));
				return;
			}
			switch (id)
			{
			case CloseId:
				_shell.Close(_tab);
				return;
			case CloseOthersId:
				_shell.CloseOthers(_tab);
				return;
			case CloseRightId:
				_shell.CloseToRight(_tab);
				return;
			case CloseOfTypeId:
				_shell.CloseOfType(_tab);
				return;
			case CloseAllId:
			{
				TabGroup tabGroup = layout.GroupOf(_tab);
				if (tabGroup != null)
				{
					_shell.CloseAll(tabGroup.Id);
				}
				return;
			}
			case PinId:
				if (tab.Preview)
				{
					layout.KeepPreview(_tab);
				}
				else
				{
					layout.SetPinned(_tab, !tab.Pinned);
				}
				return;
			case FloatId:
				layout.Float(_tab, new LogicalRect(48.0, 72.0, 360.0, 420.0));
				return;
			case NewWindowId:
				_shell.MoveToNewWindow(_tab);
				return;
			case MaximizeId:
				_shell.ToggleMaximizeOf(_tab);
				return;
			case ReturnId:
				// Sends the tab to the main window at the place ReturnPlace picks.
				_shell.Workspace.MoveTab(_tab, WindowId.Main, ReturnPlace());
				return;
			case CopyLinkId:
				DisplayServer.ClipboardSet(tab.Address.ToString());
				_shell.Toasts?.Show(_shell.Text(L.Tab.LinkCopied));
				return;
			case SplitRightId:
			case SplitDownId:
			{
				TabGroup splitGroup = layout.GroupOf(_tab);
				if (splitGroup != null)
				{
					layout.SplitTab(_tab, splitGroup.Id, (id == SplitRightId) ? SplitEdge.Right : SplitEdge.Bottom);
				}
				return;
			}
			default:
				return;
			}
		}

		private void MoveToWindow(WindowId target)
		{
			// The tab keeps its current side in the other window, or Right when it has none.
			_shell.Workspace.MoveTab(_tab, target, new TabPlace.InZone(_shell.Layout.SideOf(_tab) ?? ZoneSide.Right));
		}

		/// <summary>
		/// A floating tab goes back floating with its group's bounds. Otherwise it goes to its
		/// group's zone, or to Right when the tab has no group or the group has no zone.
		/// </summary>
		private TabPlace ReturnPlace()
		{
			WindowLayout layout = _shell.Layout;
			TabGroup tabGroup = layout.GroupOf(_tab);
			if (tabGroup != null)
			{
				FloatingGroup floatingGroup = layout.FloatingOf(tabGroup.Id);
				if (floatingGroup != null)
				{
					return new TabPlace.Floating(floatingGroup.Bounds);
				}
			}
			return new TabPlace.InZone((tabGroup == null) ? ZoneSide.Right : (layout.ZoneOf(tabGroup.Id) ?? ZoneSide.Right));
		}
	}
}
