using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// Admin → game data: the bundles with their state, what changed against the base bundle,
/// the cost report, the validators, the lead time, and the publish/cancel actions.
/// </summary>
public sealed partial class GameDataDeskView : VBoxContainer
{
	/// <summary>How many diff changes are drawn at once — the rest are named as a number.</summary>
	public const int ShownChanges = 40;

	readonly ShellContext _shell;
	readonly AdminGameData _data;
	readonly AdminMode _admin;
	readonly Reactor _reactor;
	readonly VBoxContainer _list;
	readonly VBoxContainer _detail;
	Effect _follow;
	GameDataView _shown;

	/// <summary>
	/// Opens the announcements panel.
	/// </summary>
	public KitButton Announce { get; }

	/// <summary>The lead time, in minutes.</summary>
	public KitTextInput Lead { get; private set; }

	/// <summary>Publishes the bundle the desk is showing — disabled behind its reason.</summary>
	public KitButton Publish { get; private set; }

	/// <summary>Stops the bundle being published — gone unless there is a scheduled one.</summary>
	public KitButton Cancel { get; private set; }

	/// <summary>Every line drawn, by its bundle hash.</summary>
	public Dictionary<string, Control> Lines { get; } = new();

	/// <summary>Every validator's row, by validator name.</summary>
	public Dictionary<string, Label> Rows { get; } = new();

	/// <summary>Every cost row, by item.</summary>
	public Dictionary<string, Label> Costs { get; } = new();

	/// <summary>What the desk's diff summary reads, as text.</summary>
	public string DiffShown { get; private set; } = "";

	/// <summary>The heavy-action form.</summary>
	public HeavyActionForm Form { get; private set; }

	/// <summary>
	/// The desk over its data — every reading through AdminGameData, nothing held here.
	/// </summary>
	public GameDataDeskView(ShellContext shell, AdminGameData data, AdminMode admin, Reactor reactor)
	{
		_shell = shell ?? throw new ArgumentNullException(nameof(shell));
		_data = data ?? throw new ArgumentNullException(nameof(data));
		_admin = admin ?? throw new ArgumentNullException(nameof(admin));
		_reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
		Name = "GameData";
		ThemeTypeVariation = Variations.GapMd;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// The refusal is read once, when the desk is built, and sits above everything Sync
		// redraws, so a refusal that appears or clears later is not reflected here.
		if (_data.Refusal is { } refusal)
		{
			AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });
		}

		Label later = KitText.Make(TextStyle.Caption, () => L.Admin.Data.Later, wrap: true);
		later.Name = "Later";
		later.ThemeTypeVariation = Variations.TextHint;
		AddChild(later);

		HBoxContainer announceRow = new() { Name = "Announce", ThemeTypeVariation = Variations.GapSm };
		Label announceHint = KitText.Make(TextStyle.Caption, () => L.Admin.Data.AnnounceHint, wrap: true);
		announceHint.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		announceRow.AddChild(announceHint);
		Announce = new KitButton(ButtonKind.Primary, () => L.Admin.Data.Announce) { Name = "OpenAnnouncements" };
		Announce.Pressed += () => _shell.Workspace.Open(PanelAddress.Create("admin.announcements"));
		announceRow.AddChild(Announce);
		AddChild(announceRow);

		AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Data.ListTitle));

		_list = new() { Name = "List", ThemeTypeVariation = Variations.GapSm };
		AddChild(_list);

		AddChild(KitDivider.Horizontal());

		_detail = new() { Name = "Detail", ThemeTypeVariation = Variations.GapSm };
		AddChild(_detail);

		// The effect lives only while the desk is in the tree, and each entry reloads through
		// OpenAsync, so a desk that is re-added shows fresh data.
		TreeEntered += () =>
		{
			_follow = _reactor.Effect(Sync);
			_data.OpenAsync();
		};
		TreeExiting += () =>
		{
			_follow?.Dispose();
			_follow = null;
		};
	}

	/// <summary>
	/// Draws the first sync.
	/// </summary>
	public override void _Ready()
	{
		// Sync's identity check makes a repeat call with the same view draw nothing, so calling it
		// here and from the effect does not draw twice.
		Sync();
	}

	/// <summary>
	/// What a disabled Publish says as a sentence, or null when it reads.
	/// </summary>
	public string PublishRefusalShown()
	{
		return Publish is { Off: true, DisabledReason: { } reason } ? reason().Resolve(_shell.Localizer) : null;
	}

	// Loading, an error and an empty list are states to name, not blanks. The reactor
	// reruns the sync when the view changes.
	void Sync()
	{
		GameDataView view = _data.View.Value;
		// Compared by reference: an unchanged view object keeps every control, including text
		// typed into Lead. A new view object always redraws in full, even if it holds equal data.
		if (ReferenceEquals(view, _shown))
		{
			return;
		}

		_shown = view;
		Clear(_list);
		Clear(_detail);
		Lines.Clear();
		Rows.Clear();
		Costs.Clear();
		// These handles point into the detail just freed. They stay null until a detail is drawn
		// again, so Lead, Publish and Cancel are null on the loading, error and empty states.
		Lead = null;
		Publish = null;
		Cancel = null;
		DiffShown = "";

		if (view.Error is { } error)
		{
			// The error alert is added before the load checks, so it can sit above a spinner, and
			// on a loaded view it sits above the list.
			_list.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code), (() => L.Common.Retry, () => _data.OpenAsync())) { Name = "Error" });
		}

		if (view.Load is AdminLoad.Idle or AdminLoad.Loading)
		{
			_list.AddChild(new KitSpinner() { Name = "Loading" });
			return;
		}

		// On a failed load the list shows only the error alert, or nothing when the view carries
		// no error.
		if (view.Load == AdminLoad.Failed)
		{
			return;
		}

		if (view.Bundles.Count == 0)
		{
			Label empty = KitText.Make(TextStyle.Body, () => L.Admin.Data.Empty, wrap: true);
			empty.Name = "Empty";
			_list.AddChild(empty);
			return;
		}
		else
		{
			foreach (GameDataBundleInfo bundle in view.Bundles)
			{
				Control line = Line(bundle, view.Detail?.Bundle.Hash == bundle.Hash);
				Lines[bundle.Hash] = line;
				_list.AddChild(line);
			}
		}

		if (view.Detail is { } detail)
		{
			// The list's entry for the hash is preferred so the line and the detail agree. The
			// detail's own copy is used only when that bundle is not in the list.
			GameDataBundleInfo current = view.Bundles.FirstOrDefault(entry => entry.Hash == detail.Bundle.Hash) ?? detail.Bundle;
			ShowDetail(current, detail, view.Diff);
		}
	}

	static void Clear(Node box)
	{
		foreach (Node child in box.GetChildren())
		{
			// QueueFree frees at the end of the frame. Removing first keeps the old rows out of
			// the box while this same pass adds the new ones.
			box.RemoveChild(child);
			child.QueueFree();
		}
	}
}
