using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlteTor.Api.Premium;
using AlteTor.App;
using AlteTor.App.Entry;
using AlteTor.App.Premium;
using AlteTor.App.Theming;
using AlteTor.Contracts.Api;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Premium;

// The client's desk for the paid tier. The account page is the only payment surface: buying, renewing
// and refunding all open that page, and nothing here sells a grant.
public sealed partial class PremiumDeskView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly AlteTor.App.Premium.PremiumAccount _premium;
    private readonly Reactor _reactor;

    private readonly VBoxContainer _content;
    private Effect? _follow;
    private PremiumView? _shown;

    // Every countdown by its refund, so a second pass repaints them without rebuilding the tree.
    private readonly List<(Label Label, PremiumGrantLine Grant)> _countdowns = [];

    // One tick per second asks UTC for now and repaints whatever has crossed a boundary since.
    private long _shownSecond = long.MinValue;

    public PremiumDeskView(ShellContext shell, AlteTor.App.Premium.PremiumAccount premium, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _premium = premium ?? throw new ArgumentNullException(nameof(premium));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Premium";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _content = new VBoxContainer { Name = "Content", ThemeTypeVariation = Variations.GapMd };
        AddChild(_content);

        // The notice starts hidden. Only Tick decides whether it shows.
        Awaiting = new KitAlert(AlertKind.Info, () => L.Premium.Awaiting) { Name = "Awaiting", Visible = false };
        AddChild(Awaiting);
        AddChild(KitDivider.Horizontal());

        // The terms page in the current locale, re-pointed as the locale changes.
        Terms = new KitLink(() => L.Premium.Actions.Terms, TermsUrl(), null) { Name = "Terms" };
        KitBindings.BindLocale(Terms, _ => Terms.Url = TermsUrl());
        AddChild(Terms);

        TreeEntered += () =>
        {
            // The effect lives only while the desk is in the tree. Each re-entry creates a new
            // one, and the desk also reopens the account data.
            _follow = reactor.Effect(Sync);
            _ = premium.OpenAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public KitAlert Awaiting { get; }
    public KitLink Terms { get; }

    public Label? PlanLine { get; private set; }
    public KitButton? Buy { get; private set; }
    public KitButton? Renewal { get; private set; }

    // Opens a page in the system browser.
    public Action<Uri> OpenBrowser { get; set; } = uri => OS.ShellOpen(uri.AbsoluteUri);

    public Dictionary<PlanLimited, Label> Limits { get; } = [];
    public Dictionary<Guid, Label> Refunds { get; } = [];
    public Dictionary<Guid, KitButton> RefundButtons { get; } = [];

    /// <summary>
    /// TreeEntered fires before _Ready, so this call may repeat one the effect has already made.
    /// </summary>
    public override void _Ready() => Sync();

    public override void _Process(double delta)
    {
        long second = TimeProvider.System.GetUtcNow().ToUnixTimeSeconds();
        // _Process runs every frame, so Tick runs at most once per wall-clock second. Because
        // _shownSecond starts at long.MinValue, the first frame always ticks.
        if (second == _shownSecond)
        {
            return;
        }
        _shownSecond = second;
        Tick();
    }

    private string TermsUrl()
        => SiteLinks.Terms(_shell.Host.Online.ApiOrigin, _shell.Localizer.Locale).AbsoluteUri;

    // The countdowns and the refund switch line. Pure UTC arithmetic — no I/O, no rebuild.
    private void Tick()
    {
        DateTimeOffset now = TimeProvider.System.GetUtcNow();
        Awaiting.Visible = _premium.AwaitingPayment(now);

        foreach ((Label label, PremiumGrantLine grant) in _countdowns)
        {
            string text = PremiumTexts.RefundState(_shell.Localizer, grant, now) is { } line
                ? _shell.Text(line)
                : "";
            // The label is written only when its text changes, which avoids a relayout every
            // second. An empty note is hidden so that it takes no row space.
            if (label.Text != text)
            {
                label.Text = text;
            }
            label.Visible = text.Length > 0;

            // The button leaves the row as soon as the refund deadline passes.
            if (RefundButtons.TryGetValue(grant.Id, out KitButton? button))
            {
                // The comparison is strict, so the button hides in the very second the deadline is
                // reached. A grant with no refund record never shows it.
                button.Visible = grant.Refund is { } owed && owed.RefundableUntil > now;
            }
        }
    }

    // Opens the account page for the given reason; nothing is held here that could go stale.
    private async Task OpenPageAsync(AccountPageReason reason)
    {
        Uri? url = await _premium.AccountPageAsync(reason);
        if (url is not null)
        {
            OpenBrowser(url);
        }
        // Tick runs whether or not a page URL came back, so the awaiting notice reflects the state
        // after the request without waiting for the next second.
        Tick();
    }

    private static void Clear(Container container)
    {
        foreach (Node child in container.GetChildren())
        {
            // The child is detached at once because QueueFree only frees it at the end of the
            // frame. Without the detach, the old and new children would share the container for a
            // frame, and reused names such as "Plan" would collide.
            container.RemoveChild(child);
            child.QueueFree();
        }
    }

    private static Label Hint(Func<UiText> text, bool wrap = true)
    {
        Label label = KitText.Make(TextStyle.Body, text, wrap);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }

    // A table cell never trims its text: a longer text in another locale widens its column instead.
    private static Label Cell(Label label)
    {
        label.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        return label;
    }

    private void Sync()
    {
        PremiumView view = _premium.View.Value;
        // A view that is the same instance as the one already built is skipped. Sync runs from
        // both the effect and _Ready, so this check keeps the second call from tearing down and
        // rebuilding an identical tree. A new instance always rebuilds, even when its contents are
        // equal.
        if (ReferenceEquals(view, _shown))
        {
            return;
        }
        _shown = view;

        // The lookups and the countdown list point at nodes that Clear is about to free. They are
        // emptied together, so Tick and callers never reach a freed label or button.
        Clear(_content);
        Limits.Clear();
        Refunds.Clear();
        RefundButtons.Clear();
        _countdowns.Clear();
        PlanLine = null;
        Buy = null;
        Renewal = null;

        if (view.Error is { } error)
        {
            _content.AddChild(
                new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code),
                    (() => L.Common.Retry, () => _ = _premium.OpenAsync())) { Name = "Error" });
        }

        // An error and a status can both be present. In that case the error alert sits above the
        // status that is still known. Without a status, the spinner shows only while loading.
        // Otherwise only the error, or nothing, is shown.
        if (view.Status is not { } status)
        {
            if (view.Load is PremiumLoad.Loading)
            {
                _content.AddChild(new KitSpinner { Name = "Loading" });
            }
            // Tick still runs here, so the awaiting notice stays current while no status is shown.
            Tick();
            return;
        }

        ShowPlan(status);
        ShowLimits(status);
        ShowOffer(status, opening: view.Opening);
        ShowPurchases(status, opening: view.Opening);
        Tick();
    }

    private void ShowPlan(PremiumStatus status)
    {
        PlanLine = KitText.Make(TextStyle.Heading, () => PremiumTexts.Plan(status), wrap: true);
        PlanLine.Name = "Plan";
        _content.AddChild(PlanLine);
        _content.AddChild(Hint(() => L.Premium.Plan.SameGame));
    }

    // What the plan buys, beside what it starts from — so the paid tier reads as more, not as
    // different. A limit without a usage count leaves its last cell empty.
    private void ShowLimits(PremiumStatus status)
    {
        _content.AddChild(KitText.Make(TextStyle.Heading, () => L.Premium.Compare.Title));

        // Each row must add exactly four children, and so must the header, or every later cell
        // shifts into the wrong column.
        var grid = new GridContainer { Name = "Limits", Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", _shell.Spec.Space(16));
        grid.AddThemeConstantOverride("v_separation", _shell.Spec.Space(4));

        // An empty corner cell sits above the limit names and another above the usage column.
        grid.AddChild(new Control());
        grid.AddChild(Cell(KitText.Make(TextStyle.Caption, () => L.Premium.Compare.Free)));
        grid.AddChild(Cell(KitText.Make(TextStyle.Caption, () => L.Premium.Compare.Premium)));
        grid.AddChild(new Control());

        // Each row binds its own limit, re-read by its texts on a locale change.
        foreach (PlanLimit limit in status.Limits)
        {
            Label item = Cell(KitText.Make(
                TextStyle.Body, () => PremiumTexts.Limited(limit.Limited)));
            item.Name = $"Limit {limit.Limited}";
            Limits[limit.Limited] = item;
            grid.AddChild(item);
            grid.AddChild(Cell(KitText.Make(TextStyle.Body, () => PremiumTexts.Cap(limit.Free))));
            grid.AddChild(Cell(KitText.Make(TextStyle.Body, () => PremiumTexts.Cap(limit.Premium))));

            // The count is copied to a local so the text closure keeps this row's value.
            int? count = limit.Used;
            grid.AddChild(count is { } used
                ? Cell(Hint(() => L.Premium.Compare.Used(used), wrap: false))
                : new Control { MouseFilter = Control.MouseFilterEnum.Ignore });
        }

        _content.AddChild(grid);
    }

    // Where payments are unavailable no price is shown. Buying and renewing both open the account
    // page; nothing here sells a grant.
    private void ShowOffer(PremiumStatus status, bool opening)
    {
        _content.AddChild(KitText.Make(TextStyle.Heading, () => L.Premium.Offer.Title));

        if (status.PaymentsAvailable)
        {
            foreach (PremiumPrice price in status.Prices)
            {
                Label item = KitText.Make(TextStyle.Body, () => PremiumTexts.Price(_shell.Localizer.Language.Numbers, price));
                item.Name = $"Price {price.Method} {price.Days}";
                _content.AddChild(item);
            }
        }
        _content.AddChild(Hint(() => status.PaymentsAvailable
            ? L.Premium.Offer.Where
            : L.Premium.Offer.Unavailable));

        _content.AddChild(KitText.Make(TextStyle.Heading, () => L.Premium.Renewal.Title));
        Label renewal = KitText.Make(TextStyle.Body, () => PremiumTexts.Renewal(status.Renewal), wrap: true);
        renewal.Name = "RenewalState";
        _content.AddChild(renewal);

        var actions = new HBoxContainer
        {
            Name = "Actions",
            ThemeTypeVariation = Variations.GapSm,
        };

        Buy = PageButton("Buy", ButtonKind.Primary, () => L.Premium.Actions.Buy, AccountPageReason.Buy);
        Renewal = PageButton("Renewal", ButtonKind.Secondary, () => L.Premium.Actions.Renewal, AccountPageReason.Renewal);
        foreach (KitButton button in new[] { Buy, Renewal })
        {
            // Both buttons stay in place when payments are unavailable and are switched off with a
            // reason. They show as loading while the view is opening.
            button.Off = !status.PaymentsAvailable;
            button.DisabledReason = () => L.Premium.Offer.Unavailable;
            button.Loading = opening;
            actions.AddChild(button);
        }
        _content.AddChild(actions);
    }

    private KitButton PageButton(string name, ButtonKind kind, Func<UiText> label, AccountPageReason reason)
    {
        var button = new KitButton(kind, label) { Name = name };
        button.Pressed += () => _ = OpenPageAsync(reason);
        return button;
    }

    private void ShowPurchases(PremiumStatus status, bool opening)
    {
        _content.AddChild(KitText.Make(TextStyle.Heading, () => L.Premium.Purchases.Title));
        if (!status.RefundsKnown)
        {
            // The account cannot say which grants were refunded. Saying nothing here would present a
            // paid grant that may already be dead as live.
            _content.AddChild(new KitAlert(AlertKind.Warning, () => L.Premium.Purchases.RefundsUnknown)
            { Name = "RefundsUnknown" });
        }
        if (status.Grants.Count == 0)
        {
            Label empty = Hint(() => L.Premium.Purchases.None);
            empty.Name = "NoPurchases";
            _content.AddChild(empty);
            return;
        }

        NumberFormat numbers = _shell.Localizer.Language.Numbers;
        foreach (PremiumGrantLine grant in status.Grants)
        {
            var row = new HBoxContainer
            {
                Name = $"Purchase {grant.Id}",
                ThemeTypeVariation = Variations.GapSm,
            };

            var text = new VBoxContainer { ThemeTypeVariation = Variations.GapHair, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            text.AddChild(KitText.Make(TextStyle.Body, () => PremiumTexts.Purchase(numbers, grant), wrap: true));
            // The refund note starts empty; the tick fills it in.
            var refund = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(""), wrap: true);
            refund.Name = "Refund";
            // The style follows the grant status as it was when the row was built. It changes only
            // on a rebuild.
            refund.ThemeTypeVariation = grant.Status == PremiumGrantStatus.Refunded
                ? Variations.TextPositive : Variations.TextHint;
            Refunds[grant.Id] = refund;
            // Every grant gets a countdown entry, including refunded ones, so its note still comes
            // from the refund state.
            _countdowns.Add((refund, grant));
            text.AddChild(refund);
            row.AddChild(text);

            // No button for a refunded grant, a grant without a refund record, or a refund in review.
            if (grant is { Status: PremiumGrantStatus.Used, Refund: { InReview: false } })
            {
                var refundButton = PageButton(
                    "RefundButton", ButtonKind.Ghost, () => L.Premium.Actions.Refund, AccountPageReason.Refund);
                refundButton.Small = true;
                refundButton.Loading = opening;
                refundButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                RefundButtons[grant.Id] = refundButton;
                row.AddChild(refundButton);
            }

            _content.AddChild(row);
        }
    }
}
