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
		/// These values must match the ids passed to AddItem in Fill and handled in Run.
		/// </summary>
		public static class Items
		{
			public const int Close = 1;

			public const int CloseOthers = 2;

			public const int CloseOfType = 8;

			public const int Pin = 5;

			public const int Float = 6;

			public const int NewWindow = 9;

			public const int ReturnToMain = 20;

			public const int SplitRight = 22;

			public const int CopyLink = 21;

			public const int MoveLeft = 10;

			public const int MoveBottom = 13;

			/// <summary>
			/// Run accepts only 30 to 34, so a LinkGroup value above 4 does nothing. Value 2 gives
			/// id 32.
			/// </summary>
			public static int Link(LinkGroup link)
			{
				return 30 + (int)link;
			}

			/// <summary>
			/// Index 0 gives 100. Indices of 900 or more would run into the window range that
			/// starts at 1000.
			/// </summary>
			public static int IntoGroup(int index)
			{
				return 100 + index;
			}

			public static int IntoWindow(int index)
			{
				return 1000 + index;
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

		private const int LinkBase = 30;

		/// <summary>
		/// Ids 10 to 13 are cast to ZoneSide by subtracting 10. The cast assumes ZoneSide lists
		/// Left, Right, Top, Bottom in the same order as the items.
		/// </summary>
		private const int ZoneBase = 10;

		private const int GroupBase = 100;

		private const int WindowBase = 1000;

		private readonly PopupMenu _menu = new PopupMenu();

		private readonly PopupMenu _zones = new PopupMenu();

		private readonly PopupMenu _split = new PopupMenu();

		private readonly PopupMenu _links = new PopupMenu();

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
			// The submenus must be children of _menu for AddSubmenuNodeItem to open them.
			_menu.AddChild(_zones, forceReadableName: false, InternalMode.Disabled);
			_menu.AddChild(_split, forceReadableName: false, InternalMode.Disabled);
			_menu.AddChild(_links, forceReadableName: false, InternalMode.Disabled);
			AddChild(_menu, forceReadableName: false, InternalMode.Disabled);
			// All four menus send ids to Run, so ids must be unique across all of them.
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
				_menu.Popup(new Rect2I((Vector2I)screenPosition, Vector2I.Zero));
			}
		}

		public bool Fill(PanelId tab)
		{
			_tab = tab;
			WindowLayout layout = _shell.Layout;
			Tab openTab = layout.Tab(tab);
			TabGroup tabGroup = layout.GroupOf(tab);
			if (openTab == null || tabGroup == null)
			{
				return false;
			}
			_menu.Clear();
			// Pinned tabs cannot be closed from here.
			_menu.AddItem(_shell.Text(L.Tab.Close), 1, (Key)KeyModifierMask.MaskCmdOrCtrl | Key.W);
			_menu.SetItemDisabled(_menu.GetItemIndex(1), openTab.Pinned);
			_menu.AddItem(_shell.Text(L.Tab.CloseOthers), 2);
			_menu.AddItem(_shell.Text(L.Tab.CloseRight), 3);
			_menu.AddItem(_shell.Text(L.Tab.CloseOfType), 8);
			_menu.AddItem(_shell.Text(L.Tab.CloseAll), 4);
			_menu.AddSeparator();
			_menu.AddItem(_shell.Text(openTab.Pinned ? L.Tab.Unpin : L.Tab.Pin), 5);
			if (openTab.Preview)
			{
				// A preview tab shows Keep under id 5, and Run branches on Preview for that id.
				_menu.SetItemText(_menu.GetItemIndex(5), _shell.Text(L.Tab.Keep));
			}
			_menu.AddItem(_shell.Text(L.Tab.Float), 6);
			_menu.AddItem(_shell.Text(L.Tab.MoveToNewWindow), 9);
			if (!_shell.IsMain)
			{
				_menu.AddItem(_shell.Text(L.Window.ReturnToMain), 20);
			}
			FillMoveTo(tabGroup.Id);
			_menu.AddSubmenuNodeItem(_shell.Text(L.Tab.MoveTo), _zones);
			_split.Clear();
			_split.AddItem(_shell.Text(L.Tab.SplitRight), 22);
			_split.AddItem(_shell.Text(L.Tab.SplitDown), 23);
			_menu.AddSubmenuNodeItem(_shell.Text(L.Tab.Split), _split);
			// ItemCount - 1 is the Split submenu just added. It is disabled for a lone tab or a
			// floating group.
			_menu.SetItemDisabled(_menu.ItemCount - 1, tabGroup.Tabs.Count < 2 || layout.FloatingOf(tabGroup.Id) != null);
			_menu.AddSeparator();
			_menu.AddItem(_shell.Text((layout.MaximizedGroupId == tabGroup.Id) ? L.Tab.Restore : L.Tab.Maximize), 7);
			_menu.AddItem(_shell.Text(L.Tab.CopyLink), 21);
			if (PanelCatalog.Follows(openTab.Address).Linkable)
			{
				LinkItems.Fill(_links, _shell, 30, tabGroup.LinkGroup);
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
			_zones.AddItem(_shell.Text(L.Zone.Left), 10);
			_zones.AddItem(_shell.Text(L.Zone.Right), 11);
			_zones.AddItem(_shell.Text(L.Zone.Top), 12);
			_zones.AddItem(_shell.Text(L.Zone.Bottom), 13);
			_groups.Clear();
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
					// The separator is added only before the first other group.
					if (_groups.Count == 0)
					{
						_zones.AddSeparator();
					}
					// id - 100 indexes _groups. Both lists are rebuilt on every Fill, so ids only
					// hold for the menu filled last.
					_zones.AddItem(_shell.Text(L.Tab.IntoGroup(_shell.TitleOf(_shell.Layout, active))), 100 + _groups.Count);
					_groups.Add(group.Id);
				}
			}
			_windows.Clear();
			_zones.AddSeparator();
			foreach (AlteTor.Workspace.WorkspaceWindow window in _shell.Workspace.Windows)
			{
				if (!(window.Id == _shell.Window.Id))
				{
					string text = ((!window.IsMain) ? _shell.Text(L.Tab.IntoWindow(_shell.WindowName(window))) : _shell.Text(L.Tab.MainWindow));
					_zones.AddItem(text, 1000 + _windows.Count);
					_windows.Add(window.Id);
				}
			}
			// Reuses id 9, so this runs the same action as the main menu's new-window item.
			_zones.AddItem(_shell.Text(L.Tab.NewWindow), 9);
		}

		public void Run(int id)
		{
			WindowLayout layout = _shell.Layout;
			Tab tab = layout.Tab(_tab);
			if (tab == null)
			{
				return;
			}
			// Bases are checked from highest to lowest. Otherwise a window id such as 1005 would
			// fall into the group range. Ids past the end of the lists are ignored.
			if (id >= WindowBase)
			{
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
					_shell.Workspace.MoveTab(_tab, _shell.Window.Id, new TabPlace.InGroup(_groups[id - GroupBase], int.MaxValue));
				}
				return;
			}
			if (id >= LinkBase)
			{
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
			if (id >= ZoneBase && id < 14)
			{
				layout.MoveToZone(_tab, (ZoneSide)(id - ZoneBase));
				return;
			}
			switch (id)
			{
			case 1:
				_shell.Close(_tab);
				return;
			case 2:
				_shell.CloseOthers(_tab);
				return;
			case 3:
				_shell.CloseToRight(_tab);
				return;
			case 8:
				_shell.CloseOfType(_tab);
				return;
			case 4:
			{
				TabGroup tabGroup = layout.GroupOf(_tab);
				if (tabGroup != null)
				{
					_shell.CloseAll(tabGroup.Id);
				}
				return;
			}
			case 5:
				if (tab.Preview)
				{
					layout.KeepPreview(_tab);
				}
				else
				{
					layout.SetPinned(_tab, !tab.Pinned);
				}
				return;
			case 6:
				// Every floated tab opens at the same logical rectangle: 48, 72, width 360, height
				// 420.
				layout.Float(_tab, new LogicalRect(48.0, 72.0, 360.0, 420.0));
				return;
			case 9:
				_shell.MoveToNewWindow(_tab);
				return;
			case 7:
				_shell.ToggleMaximizeOf(_tab);
				return;
			case 20:
				_shell.Workspace.MoveTab(_tab, WindowId.Main, ReturnPlace());
				return;
			case 21:
				DisplayServer.ClipboardSet(tab.Address.ToString());
				_shell.Toasts?.Show(_shell.Text(L.Tab.LinkCopied));
				return;
			case 22:
			case 23:
			{
				TabGroup splitGroup = layout.GroupOf(_tab);
				if (splitGroup != null)
				{
					layout.SplitTab(_tab, splitGroup.Id, (id == 22) ? SplitEdge.Right : SplitEdge.Bottom);
				}
				return;
			}
			default:
				return;
			}
		}

		private void MoveToWindow(WindowId target)
		{
			// Keeps the tab's current side in the target window, or Right if it has none.
			_shell.Workspace.MoveTab(_tab, target, new TabPlace.InZone(_shell.Layout.SideOf(_tab) ?? ZoneSide.Right));
		}

		/// <summary>
		/// A floating group keeps its bounds. Otherwise the tab keeps its zone, with Right as the
		/// fallback.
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
