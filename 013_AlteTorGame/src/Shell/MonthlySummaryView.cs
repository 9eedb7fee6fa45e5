using System.Collections.Generic;
using Godot;
using AlteTor.Api.Admin;
using AlteTor.Api.Transparency;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Panels;
using AlteTor.Game.Theme;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.App.Transparency;
using AlteTor.Localization;
using L = AlteTor.Localization.L;

namespace AlteTor.Game.Shell;

/// <summary>
/// The published monthly report: steps one month back and forward, then per item what was given,
/// what was taken and the corrections made, the counts of actions taken, and the report's words.
/// </summary>
public sealed partial class MonthlySummaryView : VBoxContainer
{
	private readonly ShellContext _shell;
	private readonly TransparencyReader _reader;
	private readonly Reactor _reactor;

	private readonly HBoxContainer _steps;
	private readonly Label _heading;
	private readonly VBoxContainer _content;

	private Effect _follow;
	private PublicSummaryView _shown;

	public MonthlySummaryView(ShellContext shell, TransparencyReader reader, Reactor reactor)
	{
		_shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
		_reader = reader ?? throw new System.ArgumentNullException(nameof(reader));
		_reactor = reactor ?? throw new System.ArgumentNullException(nameof(reactor));

		Name = "Transparency";
		ThemeTypeVariation = Variations.GapMd;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		SizeFlagsVertical = SizeFlags.ExpandFill;

		_steps = new HBoxContainer { Name = "Steps", ThemeTypeVariation = Variations.GapSm };

		Previous = new KitButton(ButtonKind.Ghost, () => L.Panels.Transparency.Previous, Icon.ChevronLeft)
		{
			Name = nameof(Previous)
		};
		// The returned task is not awaited. The new month reaches the screen through View, which
		// Sync follows.
		Previous.Pressed += () => _reader.PreviousAsync();

		_heading = KitText.Make(TextStyle.Caption, () => Heading(), wrap: true);
		_heading.Name = "Heading";
		_heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_heading.HorizontalAlignment = HorizontalAlignment.Center;

		Next = new KitButton(ButtonKind.Ghost, () => L.Panels.Transparency.Next, Icon.ChevronRight)
		{
			Name = nameof(Next)
		};
		Next.Pressed += () => _reader.NextAsync();

		_steps.AddChild(Previous);
		_steps.AddChild(_heading);
		_steps.AddChild(Next);
		AddChild(_steps);

		_content = new VBoxContainer { Name = "Content", ThemeTypeVariation = Variations.GapSm };
		_content.SizeFlagsVertical = SizeFlags.ExpandFill;
		AddChild(_content);

		// Each entry into the tree starts a new effect and opens the reader again. Leaving
		// disposes the effect, so only one is live at a time.
		TreeEntered += () =>
		{
			_follow = _reactor.Effect(Sync);
			_reader.OpenAsync();
		};
		TreeExiting += () => { _follow?.Dispose(); _follow = null; };
	}

	/// <summary>Back one month.</summary>
	public KitButton Previous { get; }

	/// <summary>Forward one month.</summary>
	public KitButton Next { get; }

	/// <summary>
	/// The month as it is shown: the localised heading with its publication date, or the bare month
	/// while no summary has arrived.
	/// </summary>
	public string HeadingShown => _heading.Text;

	/// <summary>Shown when nothing is published or the month has no summary.</summary>
	public EmptyState Empty { get; private set; }

	/// <summary>The message shown when the month could not be read.</summary>
	public KitAlert Failure { get; private set; }

	/// <summary>The report's words in the viewer's locale; null while no summary is shown.</summary>
	public Label Text { get; private set; }

	/// <summary>The displayed row for each item code shown.</summary>
	public Dictionary<string, Label> Items { get; } = [];

	private string Locale => _shell.Localizer.Locale;

	/// <summary>Month and publication date, or the bare month while the summary is missing.</summary>
	private UiText Heading()
	{
		var view = _reader.View.Value;
		var s = view.Summary;
		// With no summary yet, the view's own month is shown, or an empty heading when that is
		// null too.
		return s is null
			? UiText.Verbatim(view.Month ?? "")
			: L.Panels.Transparency.Heading(s.Month, s.PublishedAt);
	}

	private string Amount(SummaryItem item, long quanta)
	{
		return _shell.Text(AdminTransparency.AmountText(item, quanta));
	}

	public override void _Ready()
	{
		Sync();
	}

	/// <summary>
	/// Rebuilds the screen for the current view: the steps are disabled while a month loads or at the
	/// ends of the published months, then a spinner, an error, an empty state or the numbers.
	/// </summary>
	private void Sync()
	{
		var view = _reader.View.Value;
		// Sync runs from both _Ready and the effect. A repeat call with the same view object
		// rebuilds nothing, but a new object always rebuilds, even if its contents are equal.
		if (ReferenceEquals(view, _shown)) return;
		_shown = view;

		// Idle counts as loading, so a spinner shows and the steps stay disabled before the first
		// read has started.
		var loading = view.Load is SummaryLoad.Idle or SummaryLoad.Loading;

		// Hidden until there is a month to step from.
		_steps.Visible = view.Month is not null;
		// Disabled while loading, so a second step cannot start before the current month arrives.
		Previous.Off = loading || !_reader.CanGoPrevious;
		Next.Off = loading || !_reader.CanGoNext;

		foreach (var child in _content.GetChildren())
		{
			// Removed at once, because QueueFree only frees at the end of the frame. Otherwise the
			// old nodes would sit beside the new ones until then.
			_content.RemoveChild(child);
			child.QueueFree();
		}
		// Cleared so that no public handle keeps pointing at a node just queued for freeing.
		Items.Clear();
		Empty = null;
		Failure = null;
		Text = null;

		_heading.Text = Heading().Resolve(_shell.Localizer);

		// Order matters: loading wins over a failure, a failure over nothing published, and
		// nothing published over a month without a summary.
		if (loading) _content.AddChild(new KitSpinner { Name = "Loading" });
		else if (view.Load == SummaryLoad.Failed) ShowFailure(view.Error);
		else if (view.NothingPublished) ShowEmpty(() => L.Panels.Transparency.NoneTitle, () => L.Panels.Transparency.NoneBody);
		else if (view.Summary is null) ShowEmpty(() => L.Panels.Transparency.EmptyMonthTitle(view.Month), () => L.Panels.Transparency.EmptyMonthBody);
		else
		{
			ShowNumbers(view.Summary);
			_content.AddChild(KitDivider.Horizontal());
			_content.AddChild(KitText.Make(TextStyle.Caption, () => L.Panels.Transparency.TextTitle));
			// Verbatim because the report's words are already text in the chosen locale, not a
			// message to look up.
			Text = KitText.Make(TextStyle.Label, () => UiText.Verbatim(TransparencyReader.TextIn(view.Summary, Locale)), wrap: true);
			Text.Name = nameof(Text);
			_content.AddChild(Text);
		}
	}

	private void ShowEmpty(System.Func<Msg> title, System.Func<Msg> body)
	{
		Empty = new EmptyState();
		Empty.Build(_shell, Icon.Inbox, title, body, null, null);
		_content.AddChild(Empty);
	}

	private void ShowFailure(AlteTor.Core.AppError error)
	{
		// A null error still gets a message, through the UNKNOWN code.
		var code = error?.Code ?? "UNKNOWN";
		Failure = new KitAlert(AlertKind.Error, () => L.Errors.ForCode(code), (() => L.Common.Retry, () => _reader.RetryAsync()), null)
		{
			Name = "Error"
		};
		_content.AddChild(Failure);
	}

	/// <summary>One row per item with its amounts, then a footer with the counts of actions taken.</summary>
	private void ShowNumbers(PublishedSummary summary)
	{
		_content.AddChild(KitText.Make(TextStyle.Caption, () => L.Panels.Transparency.NumbersTitle));

		// With no items, a single line replaces the rows, and the counts footer below is still
		// added.
		if (summary.Items.Count == 0)
		{
			var none = KitText.Make(TextStyle.Label, () => L.Admin.Transparency.NoItems, wrap: true);
			none.Name = "NoItems";
			_content.AddChild(none);
		}

		foreach (var item in summary.Items)
		{
			var row = KitText.Make(TextStyle.Label, () => L.Admin.Transparency.Item(
				TransparencyReader.NameIn(item, Locale), item.Item,
				Amount(item, item.Given), Amount(item, item.Taken),
				Amount(item, item.CorrectionAdded), Amount(item, item.CorrectionRemoved)), wrap: true);
			row.Name = "Item " + item.Item;
			// A repeated item code adds another row, but Items keeps only the last one.
			Items[item.Item] = row;
			_content.AddChild(row);
		}

		// Counts, not amounts: these are what was done, and the rows above are how much.
		var counts = summary.Counts;
		var footer = KitText.Make(TextStyle.Label, () => L.Admin.Transparency.Counts(
			counts.Corrections, counts.Freezes, counts.Bans, counts.Suspensions, counts.Refunds), wrap: true);
		footer.Name = "Counts";
		_content.AddChild(footer);
	}
}
