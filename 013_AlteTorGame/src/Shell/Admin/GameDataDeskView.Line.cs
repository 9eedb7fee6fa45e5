/*
 * Draws one bundle's line in the list and the detail section for the selected bundle. Sync calls
 * Line for each bundle, then ShowDetail once after clearing the containers and the Lines, Rows and
 * Costs maps. ShowDetail adds to _detail in a fixed order: heading, actions, validator groups,
 * cost table, then diff. On the way it refills Rows and Costs and sets Lead, Publish, Cancel and
 * DiffShown. The Publish and Cancel buttons both go through OpenForm, which keeps the open form in
 * Form until it reports Done.
 */
using System.Collections.Generic;
using System.Linq;
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

public sealed partial class GameDataDeskView
{
	// One bundle as a line. Its state, when it was built, what it was built on, when a
	// scheduled one goes out, and a way to show its report.
	Control Line(GameDataBundleInfo bundle, bool selected)
	{
		// The short hash in the node name lets each bundle's row be found by name.
		HBoxContainer row = new() { Name = $"Bundle {AdminGameData.ShortHash(bundle.Hash)}", ThemeTypeVariation = Variations.GapSm };
		// The selected bundle reads in Body style and the others in Caption.
		Label text = KitText.Make(selected ? TextStyle.Body : TextStyle.Caption, () => UiText.Verbatim(LineText(bundle)), wrap: true);
		text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// Only Scheduled and Active bundles take the accent colour; every other state keeps the
		// theme colour.
		if (bundle.State is GameDataBundleState.Scheduled or GameDataBundleState.Active)
		{
			text.AddThemeColorOverride("font_color", GamePalette.Accent);
		}

		row.AddChild(text);
		// The selected line gets no Show button, since its detail is already drawn below.
		if (!selected)
		{
			KitButton show = new(ButtonKind.Secondary, () => L.Admin.Data.Show) { Name = "Show" };
			// The handler captures only the hash string and asks _data to select that bundle.
			string hash = bundle.Hash;
			show.Pressed += () => _data.SelectAsync(hash);
			row.AddChild(show);
		}

		return row;
	}

	string LineText(GameDataBundleInfo bundle)
	{
		List<string> parts = new()
		{
			_shell.Text(AdminGameData.StateName(bundle.State)),
			_shell.Text(L.Admin.Data.BundleLine(AdminGameData.ShortHash(bundle.Hash), bundle.CreatedAt, AdminGameData.ShortHash(bundle.BuiltFrom))),
		};
		// The countdown part is added only when MinutesLeft gives a value. A line has two parts,
		// or three with "scheduled in".
		if (_data.MinutesLeft(bundle) is { } minutes)
		{
			parts.Add(_shell.Text(L.Admin.Data.ScheduledIn(minutes)));
		}

		return string.Join(" · ", parts);
	}

	// The bundle the desk is showing — the actions, its validators, what it costs, and
	// what changed against its base.
	void ShowDetail(GameDataBundleInfo bundle, GameDataBundleDetail detail, GameDataDiff diff)
	{
		_detail.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Data.ReportTitle(AdminGameData.ShortHash(bundle.Hash))));

		Actions(bundle);

		// There are two fixed passes, blocking rows first and then informational ones. Each row
		// lands in exactly one group by its Blocks flag, and a group caption appears even when no
		// row matches it.
		foreach ((bool blocks, Msg title) in new[] { (true, L.Admin.Data.Blocking), (false, L.Admin.Data.Informational) })
		{
			Label group = KitText.Make(TextStyle.Caption, () => title);
			group.Name = blocks ? "Blocking" : "Informational";
			_detail.AddChild(group);
			foreach (ValidatorRow row in detail.Rows.Where(row => row.Blocks == blocks))
			{
				Row(row);
			}
		}

		_detail.AddChild(KitDivider.Horizontal());
		_detail.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Data.CostTitle));
		// An empty cost list shows a sentence in place of the header and rows.
		if (detail.Costs.Count == 0)
		{
			_detail.AddChild(KitText.Make(TextStyle.Body, () => L.Admin.Data.CostEmpty, wrap: true));
		}
		else
		{
			Label costHeader = KitText.Make(TextStyle.Caption, () => L.Admin.Data.CostHeader);
			costHeader.ThemeTypeVariation = Variations.TextHint;
			_detail.AddChild(costHeader);

			foreach (CostRow cost in detail.Costs)
			{
				// Each figure is rounded to three decimals, so 1.23456 hours shows as 1.235.
				Label line = KitText.Make(
					TextStyle.Caption,
					() => L.Admin.Data.CostRow(
						cost.Item,
						cost.NameIn(_shell.Localizer.Locale),
						System.Math.Round(cost.OperatorHours, 3),
						System.Math.Round(cost.TechnicianHours, 3),
						System.Math.Round(cost.EnergyMWh, 3),
						System.Math.Round(cost.RawTonnes, 3)));
				line.Name = $"Cost {cost.Item}";
				// Costs is keyed by item, so a repeated item replaces the earlier map entry, while
				// both labels still appear.
				Costs[cost.Item] = line;
				_detail.AddChild(line);
			}
		}

		_detail.AddChild(KitDivider.Horizontal());
		_detail.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Data.DiffTitle));
		// With no diff, the diff heading stays with nothing under it.
		if (diff is null)
		{
			return;
		}

		// A null Against means there is no base bundle, and the DiffAgainstNone text is shown.
		Label against = KitText.Make(TextStyle.Caption, () => diff.Against is { } baseHash
			? L.Admin.Data.DiffAgainst(AdminGameData.ShortHash(baseHash))
			: L.Admin.Data.DiffAgainstNone, wrap: true);
		_detail.AddChild(against);

		// The changes as text — what a reviewer reads a bundle for is what is different, and
		// "different" is a sentence before it is a colour.
		System.Func<UiText> summaryText = () => diff.Changes.Count == 0
			? L.Admin.Data.DiffNone
			: L.Admin.Data.DiffSummary(diff.Added, diff.Removed, diff.Changed);
		// DiffShown holds the summary resolved once, at draw time, through the shell's localizer.
		DiffShown = summaryText().Resolve(_shell.Localizer);
		Label summary = KitText.Make(TextStyle.Body, summaryText, wrap: true);
		summary.Name = "DiffSummary";
		_detail.AddChild(summary);

		// Only the first ShownChanges entries get a line. A missing Before or After value shows as
		// ∅.
		foreach (GameDataChange change in diff.Changes.Take(ShownChanges))
		{
			Label line = KitText.Make(
				TextStyle.Caption,
				() => L.Admin.Data.DiffChange(_shell.Text(KindName(change.Kind)), change.File, change.Path, change.Before ?? "∅", change.After ?? "∅"),
				wrap: true);
			line.ThemeTypeVariation = Variations.TextMono;
			_detail.AddChild(line);
		}

		// For example, 55 changes draw 40 lines and then DiffMore(15).
		if (diff.Changes.Count > ShownChanges)
		{
			int more = diff.Changes.Count - ShownChanges;
			_detail.AddChild(KitText.Make(TextStyle.Caption, () => L.Admin.Data.DiffMore(more)));
		}
	}

	static Msg KindName(string kind)
	{
		// Any kind other than "added" or "removed", unknown strings included, reads as Changed.
		return kind switch
		{
			"added" => L.Admin.Data.DiffKind.Added,
			"removed" => L.Admin.Data.DiffKind.Removed,
			_ => L.Admin.Data.DiffKind.Changed,
		};
	}

	// A validator as a line, and under it each problem with its message.
	void Row(ValidatorRow row)
	{
		// When ValidatorName has no message, the raw validator string is shown instead.
		Msg? name = AdminGameData.ValidatorName(row.Validator);
		// Any state besides Passed, Failed and Reported reads as not run. Failed also carries its
		// problem count.
		Msg state = row.State switch
		{
			ValidatorState.Passed => L.Admin.Data.RowPassed,
			ValidatorState.Failed => L.Admin.Data.RowFailed(row.Problems.Count),
			ValidatorState.Reported => L.Admin.Data.RowReported,
			_ => L.Admin.Data.RowNotRun,
		};
		Label line = KitText.Make(
			TextStyle.Body,
			() => UiText.Verbatim((name is { } resolved ? _shell.Text(resolved) : row.Validator) + " · " + _shell.Text(state)),
			wrap: true);
		line.Name = $"Row {row.Validator}";
		// Only Failed rows turn the warning colour; Reported ones do not.
		if (row.State == ValidatorState.Failed)
		{
			line.AddThemeColorOverride("font_color", GamePalette.Warning);
		}

		// Rows is keyed by validator, so a repeated validator replaces the map entry but both
		// labels stay.
		Rows[row.Validator] = line;
		_detail.AddChild(line);
		foreach (ValidatorProblem problem in row.Problems)
		{
			Label detailLine = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(problem.Check + ": " + problem.Message), wrap: true);
			detailLine.ThemeTypeVariation = Variations.TextHint;
			_detail.AddChild(detailLine);
		}
	}

	// Publishing needs a lead time; cancelling only a scheduled bundle. Both open a confirm
	// that states the effect — they are disabled behind their reasons when refused.
	void Actions(GameDataBundleInfo bundle)
	{
		string shortHash = AdminGameData.ShortHash(bundle.Hash);
		Label lineLabel = KitText.Make(TextStyle.Caption, () => L.Admin.Data.LeadMinutes);
		lineLabel.ThemeTypeVariation = Variations.TextHint;
		_detail.AddChild(lineLabel);

		HBoxContainer row = new() { Name = "Actions", ThemeTypeVariation = Variations.GapSm };
		// The lead input starts at 10, written with the invariant culture.
		Lead = new KitTextInput(() => L.Admin.Data.LeadMinutes) { Name = "Lead", Text = 10.ToString(System.Globalization.CultureInfo.InvariantCulture) };
		row.AddChild(Lead);

		Publish = new KitButton(ButtonKind.Primary, () => L.Admin.Data.Publish) { Name = "Publish" };
		// CanPublish is read once while drawing, so the disabled state and its reason reflect that
		// moment until the next Sync.
		PublishCheck check = _data.CanPublish(bundle);
		if (!check.Allowed)
		{
			Publish.Off = true;
			Publish.DisabledReason = () => UiText.Verbatim(RefusalText(check));
		}

		Publish.Pressed += () =>
		{
			// The minutes are read from the input when pressed, not when drawn. If LeadProblem
			// finds a problem, the form still opens, but its effect line states the problem in
			// place of the publish effect.
			int minutes = _data.LeadMinutes(Lead?.Text);
			Msg? problem = AdminGameData.LeadProblem(minutes);
			OpenForm(
				AdminGameData.PublishAction(bundle.Hash),
				() => L.Admin.Data.PublishTitle,
				() => problem is { } shown ? shown : L.Admin.Data.PublishEffect(shortHash, minutes),
				() => L.Admin.Data.PublishAction(shortHash),
				(request, cancel) => _data.ScheduleAsync(bundle.Hash, minutes, request, cancel));
		};
		row.AddChild(Publish);

		// Cancel exists only for a Scheduled bundle; otherwise it stays null, as Sync left it.
		if (bundle.State == GameDataBundleState.Scheduled)
		{
			Cancel = new KitButton(ButtonKind.Danger, () => L.Admin.Data.Cancel) { Name = "Cancel" };
			if (_data.CancelRefusal(bundle) is { } refusal)
			{
				Cancel.Off = true;
				Cancel.DisabledReason = () => refusal;
			}

			Cancel.Pressed += () => OpenForm(
				AdminGameData.CancelAction,
				() => L.Admin.Data.CancelTitle,
				() => L.Admin.Data.CancelEffect(shortHash),
				() => L.Admin.Data.CancelAction(shortHash),
				(request, token) => _data.CancelAsync(bundle.Hash, request, token));
			row.AddChild(Cancel);
		}

		_detail.AddChild(row);

		// The refusal also appears as a visible note under the buttons, not only as the disabled
		// reason.
		if (!check.Allowed)
		{
			Label refusalNote = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(RefusalText(check)), wrap: true);
			refusalNote.Name = "PublishRefusal";
			refusalNote.ThemeTypeVariation = Variations.TextHint;
			_detail.AddChild(refusalNote);
		}
	}

	string RefusalText(PublishCheck check)
	{
		// When Explain gives no problem, the text is empty.
		return check.Explain(_shell.Text) is { } problem ? _shell.Text(problem) : "";
	}

	void OpenForm(HeavyAction action, System.Func<UiText> title, System.Func<UiText> effect, System.Func<UiText> label, System.Func<HeavyActionRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task> send)
	{
		// Each call replaces Form, and the form's Done event sets it back to null.
		Form = new HeavyActionForm(_admin, action, title, effect, label, send);
		Form.Done += () => Form = null;
		Form.Open(this);
	}
}
