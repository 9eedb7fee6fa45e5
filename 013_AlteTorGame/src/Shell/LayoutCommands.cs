/*
 * Connects the shell's layout commands to the host's layout session: it forwards preset,
 * named-layout, reopen, restore and share calls, and builds the dialogs for saving, managing and
 * importing layouts. Every session call goes through the Session property, so the host's current
 * session is looked up again on each use. Dialogs open on the shell stage and are returned to the
 * caller. Most results are reported as toasts, which Notify sends to the main window's toast stack
 * when it has one.
 */
using System;
using System.Collections.Generic;
using AlteTor.App.Kit;
using AlteTor.App.Layouts;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

public sealed class LayoutCommands
{
	private readonly ShellContext _shell;

	internal LayoutCommands(ShellContext shell)
	{
		_shell = shell;
	}

	/// <summary>
	/// Looked up from the host each time, so this class never keeps its own reference to a session.
	/// </summary>
	private LayoutSession Session => _shell.Host.Layouts;

	public static IReadOnlyList<LayoutPreset> Presets => LayoutPresets.All;

	public IReadOnlyList<LayoutPreset> Offered => Session.Presets;

	public bool CanName => Session.Account != null;

	public IReadOnlyList<NamedLayout> Named => Session.Named;

	public bool HasLast => Session.HasLast;

	/// <summary>
	/// Throws ArgumentOutOfRangeException for any id not listed here, so a new preset id needs its
	/// own case or naming it fails.
	/// </summary>
	public static Msg PresetName(LayoutPreset preset)
	{
		ArgumentNullException.ThrowIfNull(preset);
		return preset.Id switch
		{
			"produce" => L.Preset.Produce,
			"trade" => L.Preset.Trade,
			"logistics" => L.Preset.Logistics,
			"explore" => L.Preset.Explore,
			"adminOverview" => L.Preset.AdminOverview,
			"adminFeedback" => L.Preset.AdminFeedback,
			"adminEconomy" => L.Preset.AdminEconomy,
			"adminModeration" => L.Preset.AdminModeration,
			"adminOperations" => L.Preset.AdminOperations,
			_ => throw new ArgumentOutOfRangeException(nameof(preset), preset.Id, "A preset with no name."),
		};
	}

	/// <summary>
	/// Unlike the other apply commands, this shows no toast.
	/// </summary>
	public void ApplyPreset(LayoutPreset preset)
	{
		Session.ApplyPreset(preset);
	}

	public void ApplyNamed(string name)
	{
		Session.ApplyNamed(name);
		Notify(_shell.Text(L.Layouts.Switched));
	}

	public void ReopenLast()
	{
		// The toast is shown only when the session reports that it reopened a layout.
		if (Session.ReopenLast())
		{
			Notify(_shell.Text(L.Layouts.Switched));
		}
	}

	public void RestoreDefault()
	{
		LayoutUndo undo = Session.RestoreDefault();
		// The undo token returned by RestoreDefault is captured by the toast action, so Undo
		// reverts this particular restore.
		Notify(_shell.Text(L.Layouts.Restored), _shell.Text(L.Shell.Undo), () => Session.Undo(undo));
	}

	public void CopyShare()
	{
		// The share text goes to the system clipboard. The confirmation uses the shell's own
		// toasts, not Notify.
		DisplayServer.ClipboardSet(Session.Share());
		_shell.Toasts?.Show(_shell.Text(L.Layouts.Copied));
	}

	public KitDialog AskSaveAs()
	{
		// The checkbox is read inside the confirm callback, so its state when the user confirms
		// decides whether the camera is saved.
		KitCheckbox camera = new KitCheckbox(() => L.Layouts.Camera) { Name = "Camera" };
		return AskName(() => L.Layouts.SaveTitle, () => L.Layouts.Save, "", null, camera, delegate(string name)
		{
			Session.SaveAs(name, camera.ButtonPressed);
			// The toast shows the name as returned by LayoutLibrary.Clean, not the raw input.
			_shell.Toasts?.Show(_shell.Text(L.Layouts.Saved(LayoutLibrary.Clean(name))));
		});
	}

	public KitDialog AskManage()
	{
		VBoxContainer list = new VBoxContainer { Name = "Layouts", ThemeTypeVariation = Variations.GapSm };
		// Declared before it is assigned so that Fill and the row callbacks can capture it.
		KitDialog dialog = null;
		KitButton done = new KitButton(ButtonKind.Secondary, () => L.Common.Close) { Name = "Done" };
		dialog = new KitDialog(() => L.Layouts.ManageTitle, list, [(done, DialogRole.Cancel)], true);
		done.Pressed += dialog.Close;
		Fill();
		dialog.Open(_shell.Stage);
		return dialog;

		// Fill is passed to each row as its refill action, so a rename, duplicate or delete
		// rebuilds the list from Named. Each child is removed before QueueFree because freeing is
		// deferred, and it must leave the list straight away.
		void Fill()
		{
			foreach (Node child in list.GetChildren())
			{
				list.RemoveChild(child);
				child.QueueFree();
			}
			if (Named.Count == 0)
			{
				list.AddChild(KitText.Make(TextStyle.Body, () => L.Layouts.None, wrap: true));
			}
			foreach (NamedLayout layout in Named)
			{
				list.AddChild(Row(layout.Name, dialog, Fill));
			}
		}
	}

	public KitDialog AskImport()
	{
		KitTextInput text = new KitTextInput(() => L.Layouts.ImportHint) { Name = "Text" };
		Msg? problem = null;
		// The validator ignores the text and returns the last import problem, so the only errors
		// shown come from Submit.
		KitFormField field = new KitFormField(() => L.Layouts.ImportField, text, (string _) => problem, () => L.Layouts.ImportHint);
		KitButton cancel = new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel);
		KitButton import = new KitButton(ButtonKind.Primary, () => L.Layouts.ImportAction) { Name = "Import" };
		KitDialog dialog = new KitDialog(() => L.Layouts.ImportTitle, field, [(cancel, DialogRole.Cancel), (import, DialogRole.Primary)], true);
		cancel.Pressed += dialog.Cancel;
		text.Changed += delegate
		{
			// Clears the stored problem once the text is edited, so an old import error is not
			// reported again.
			problem = null;
		};
		text.Submitted += Submit;
		import.Pressed += Submit;
		dialog.Open(_shell.Stage);
		return dialog;

		void Submit()
		{
			// Session.Import returns a ShareProblem. ProblemOf maps it to null on success, which
			// closes the dialog. Any mapped problem is reported on the field and keeps the dialog
			// open.
			problem = ProblemOf(Session.Import(text.Text));
			if (problem != null)
			{
				field.Validation.Report(problem.Value);
			}
			else
			{
				dialog.Close();
				Notify(_shell.Text(L.Layouts.Switched));
			}
		}
	}

	private Control Row(string name, KitDialog dialog, Action refill)
	{
		HBoxContainer row = new HBoxContainer { Name = "Row", ThemeTypeVariation = Variations.GapSm };
		Label label = KitText.Make(TextStyle.Body, () => UiText.Verbatim(name), wrap: false);
		label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		label.ClipText = true;
		row.AddChild(label);
		KitButton open = new KitButton(ButtonKind.Secondary, () => L.Layouts.Open) { Name = "Open" };
		open.Pressed += delegate
		{
			// The dialog closes before the layout is applied, and ApplyNamed then shows the
			// switched toast.
			dialog.Close();
			ApplyNamed(name);
		};
		row.AddChild(open);
		KitButton more = new KitButton(ButtonKind.Icon, () => L.Layouts.Actions(name), Icon.More) { Name = "More" };
		more.Pressed += delegate
		{
			KitMenu.OpenBelow(more, [new MenuEntry
			{
				Label = () => L.Layouts.Overwrite,
				Run = delegate
				{
					Session.Overwrite(name);
					// No refill here, because overwriting keeps the same name.
					_shell.Toasts?.Show(_shell.Text(L.Layouts.Saved(name)));
				},
			}, new MenuEntry
			{
				Label = () => L.Layouts.RenameAction,
				Run = delegate
				{
					AskName(() => L.Layouts.RenameTitle, () => L.Layouts.Rename, name, name, null, delegate(string newName)
					{
						Session.Rename(name, newName);
						refill();
					});
				},
			}, new MenuEntry
			{
				Label = () => L.Layouts.Duplicate,
				Run = delegate
				{
					// The session picks the copy's name, and the callback formats each candidate
					// through the localized copy text.
					Session.Duplicate(name, Session.CopyName(name, (string copy) => _shell.Text(L.Layouts.CopyName(copy))));
					refill();
				},
			}, MenuEntry.Separator, new MenuEntry
			{
				Label = () => L.Layouts.Delete,
				Run = delegate
				{
					KitConfirmDialog.Ask(_shell.Stage, () => L.Layouts.DeleteTitle, () => L.Layouts.DeleteMessage(name), () => L.Layouts.Delete, DialogRole.Danger, delegate(bool yes)
					{
						// The layout is deleted and the list rebuilt only when the user confirms.
						if (yes)
						{
							Session.Delete(name);
							refill();
						}
					});
				},
			}]);
		};
		row.AddChild(more);
		return row;
	}

	private KitDialog AskName(Func<UiText> title, Func<UiText> action, string start, string renaming, Control extra, Action<string> done)
	{
		KitTextInput input = new KitTextInput { Name = "Name", Text = start };
		// Passing the current name as renaming lets Check treat that name differently while
		// renaming. It is null when saving a new layout. The hint uses the same 40 that
		// NameProblem reports for TooLong.
		KitFormField field = new KitFormField(() => L.Layouts.Name, input, (string value) => NameProblem(Session.Check(value, renaming)), () => L.Layouts.NameHint(40.0));
		VBoxContainer content = new VBoxContainer
		{
			Name = "Content",
			ThemeTypeVariation = Variations.GapMd,
		};
		content.AddChild(field);
		if (extra != null)
		{
			content.AddChild(extra);
		}
		KitButton cancel = new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel);
		KitButton confirm = new KitButton(ButtonKind.Primary, action) { Name = "Confirm" };
		KitDialog dialog = new KitDialog(title, content, [(cancel, DialogRole.Cancel), (confirm, DialogRole.Primary)], true);
		cancel.Pressed += dialog.Cancel;
		input.Submitted += Submit;
		confirm.Pressed += Submit;
		dialog.Open(_shell.Stage);
		return dialog;

		void Submit()
		{
			// The text is checked again on submit. Only a passing name closes the dialog and is
			// handed to done.
			if (field.Validation.Submit(input.Text))
			{
				dialog.Close();
				done(input.Text);
			}
		}
	}

	/// <summary>
	/// Any value without a case here, including one meaning no problem, maps to null and so passes
	/// validation.
	/// </summary>
	private static Msg? NameProblem(LayoutNameProblem problem)
	{
		return problem switch
		{
			LayoutNameProblem.Empty => L.Layouts.Empty,
			LayoutNameProblem.TooLong => L.Layouts.TooLong(40.0),
			LayoutNameProblem.Taken => L.Layouts.Taken,
			_ => null,
		};
	}

	private static Msg? ProblemOf(ShareProblem problem)
	{
		return problem switch
		{
			ShareProblem.NotALayout => L.Layouts.NotALayout,
			ShareProblem.TooNew => L.Layouts.TooNew,
			ShareProblem.Damaged => L.Layouts.Damaged,
			ShareProblem.TooLarge => L.Layouts.TooLarge,
			_ => null,
		};
	}

	private void Notify(string text, string action = null, Action onAction = null)
	{
		// The main window's toasts are used when that window exists. Otherwise the shell's toasts
		// are used, and if there are none the notice is dropped.
		if (_shell.Host.Windows.Shell(WindowId.Main)?.Toasts is { } toasts)
		{
			toasts.Show(text, action, onAction);
		}
		else
		{
			_shell.Toasts?.Show(text, action, onAction);
		}
	}
}
