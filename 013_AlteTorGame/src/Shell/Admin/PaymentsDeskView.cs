/*
 * Renders the staff payments desk from the model held in AdminPayments, and turns operator input
 * back into calls on that same object. Sync is the one renderer. When the model instance changes,
 * it empties the top, tab and content containers, clears every lookup dictionary, and rebuilds the
 * alerts, the tab buttons and the body of the selected tab. The account bar and its bad-id hint
 * are built once and only toggled, so typed text survives each rebuild. Button handlers start
 * async calls without awaiting them, and refusal or refund open a HeavyActionForm kept in Form
 * until it reports Done.
 */
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// <para>
/// The payments desk of the staff console. A refusal of the page
/// outranks everything; otherwise the reconciliation alert shows
/// while a charge went unrecorded, then any failure, the tabs and
/// the content of the tab that is showing.
/// </para>
/// <para>
/// Four tabs. The queue hands a refund request out beside the
/// account's payment history because weighing it needs that
/// history close at hand. <i>Open account</i> carries the case over
/// to the customer and its billing state. The event log shows what
/// Stripe delivered and what failed, with a retry per event.
/// Reconciliation is the last word: what Stripe holds against what
/// the service recorded.
/// </para>
/// <para>
/// Refuse and refund are heavy actions: their buttons open the
/// operator's forms rather than acting at once.
/// </para>
/// </summary>
public sealed partial class PaymentsDeskView : VBoxContainer
{
    /// <summary>
    /// Fixes the order the tab buttons are laid out in on every rebuild; Sync's switch and TabName
    /// send any value not matched earlier to reconciliation.
    /// </summary>
    private static readonly PaymentsTab[] TabOrder =
    [
        PaymentsTab.Queue,
        PaymentsTab.Account,
        PaymentsTab.Events,
        PaymentsTab.Reconciliation,
    ];

    /// <summary>
    /// Source of the view model, of the page and decision refusals, and of every async action
    /// started from this view.
    /// </summary>
    private readonly ShellContext _shell;
    private readonly AdminPayments _payments;
    /// <summary>
    /// Passed only to HeavyActionForm for refusals and refunds.
    /// </summary>
    private readonly AdminMode _admin;
    /// <summary>
    /// Used on each entry into the tree to register Sync as an effect.
    /// </summary>
    private readonly Reactor _reactor;

    /// <summary>
    /// Holds the refusal, unapplied and error alerts; emptied on every Sync.
    /// </summary>
    private readonly VBoxContainer _top;
    /// <summary>
    /// A flow container, so tab buttons wrap onto further lines when the desk is narrow.
    /// </summary>
    private readonly HFlowContainer _tabs;
    /// <summary>
    /// Built once and never cleared; it is only shown while the account tab is selected, so the
    /// typed id stays across rebuilds.
    /// </summary>
    private readonly HBoxContainer _accountBar;
    private readonly Label _badAccount;
    /// <summary>
    /// Receives the body of the selected tab; emptied on every Sync.
    /// </summary>
    private readonly VBoxContainer _content;

    /// <summary>
    /// Handle of the effect registered on tree entry; null while the view is outside the tree.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// The model last rendered; Sync compares by reference, so a new instance with equal contents
    /// still causes a full rebuild.
    /// </summary>
    private PaymentsView? _shown;

    // Tab buttons, by tab, for the driver.
    public Dictionary<PaymentsTab, KitButton> Tabs { get; } = [];

    // Request rows by request, and the actions inside them, so the
    // driver asks for one row rather than finding it by position.
    public Dictionary<Guid, Control> Requests { get; } = [];

    /// <summary>
    /// Approve and refuse buttons keyed by request id, filled in ShowQueue alongside Requests.
    /// </summary>
    public Dictionary<Guid, KitButton> Approve { get; } = [];
    public Dictionary<Guid, KitButton> Refuse { get; } = [];

    // Refund buttons by charge, likewise.
    public Dictionary<string, KitButton> Refund { get; } = [];

    /// <summary>
    /// Retry buttons keyed by event id, filled only while the events tab shows.
    /// </summary>
    public Dictionary<string, KitButton> Retry { get; } = [];

    public PaymentsDeskView(
        ShellContext shell,
        AdminPayments payments,
        AdminMode admin,
        Reactor reactor)
    {
        // A null dependency fails here, before any control is built.
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _payments = payments ?? throw new ArgumentNullException(nameof(payments));
        _admin = admin ?? throw new ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Payments";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // The order of the AddChild calls below fixes the vertical order: alerts, tabs, account
        // bar, bad-id hint, then content.
        _top = new VBoxContainer
        {
            Name = "Top",
            ThemeTypeVariation = Variations.GapSm,
        };
        AddChild(_top);

        _tabs = new HFlowContainer
        {
            Name = "Tabs",
            ThemeTypeVariation = Variations.GapSm,
        };
        AddChild(_tabs);

        _accountBar = new HBoxContainer
        {
            Name = "AccountBar",
            ThemeTypeVariation = Variations.GapSm,
            Visible = false,
        };
        AccountId = new KitTextInput(
            () => L.Admin.Payments.AccountId)
        {
            Name = "AccountId",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        OpenAccount = new KitButton(
            ButtonKind.Primary,
            () => L.Admin.Payments.Open)
        {
            Name = "OpenAccount",
        };
        // The button does not load directly; OpenTypedAccount validates the text first.
        OpenAccount.Pressed += OpenTypedAccount;
        _accountBar.AddChild(AccountId);
        _accountBar.AddChild(OpenAccount);
        AddChild(_accountBar);

        _badAccount = Hint(() => L.Admin.Payments.BadAccount);
        _badAccount.Name = "BadAccount";
        _badAccount.Visible = false;
        AddChild(_badAccount);

        _content = new VBoxContainer
        {
            Name = "Content",
            ThemeTypeVariation = Variations.GapSm,
        };
        AddChild(_content);

        // TreeEntered fires each time the view joins the tree, so leaving and coming back
        // registers a fresh effect and opens the payments service again; the exit handler disposes
        // the previous effect first.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            // The task is discarded; its outcome reaches this view only through the model that
            // Sync reads.
            _ = _payments.OpenAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public KitTextInput AccountId { get; }
    public KitButton OpenAccount { get; }

    // The alert about payments that were never applied, while it
    // is shown.
    public KitAlert? UnappliedAlert { get; private set; }

    // The heavy action form for a refusal or a refund, while one
    // is open.
    public HeavyActionForm? Form { get; private set; }

    /// <summary>
    /// Godot raises TreeEntered before _Ready, so if the effect has already rendered the current
    /// model, the reference check in Sync makes this call return at once.
    /// </summary>
    public override void _Ready() => Sync();

    /// <summary>
    /// Caption-styled label with the hint variation, used for secondary text such as the history
    /// heading and event errors.
    /// </summary>
    private static Label Hint(Func<UiText> text)
    {
        var label = KitText.Make(TextStyle.Caption, text);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }

    /// <summary>
    /// Body label with a fixed node name, which lets a driver find a line by name within its row.
    /// </summary>
    private static Label Line(string name, Func<UiText> text)
    {
        var label = KitText.Make(TextStyle.Body, text);
        label.Name = name;
        return label;
    }

    // The name a reason is shown under; what was sent is shown for
    // a reason this build was not made for.
    private string Named(Msg? name, string raw) =>
        name is { } resource ? _shell.Text(resource) : raw;

    /// <summary>
    /// Formats through PremiumTexts with the number conventions of the current language; the amount
    /// is passed on as the integer the model holds.
    /// </summary>
    private string Money(int amount, string currency) =>
        AlteTor.App.Premium.PremiumTexts.Money(
            _shell.Localizer.Language.Numbers, amount, currency);

    /// <summary>
    /// Trims the typed id and parses it with Guid.TryParse, which accepts the hyphenated form and
    /// the other standard GUID layouts. On failure the field is marked invalid, the hint shows and
    /// no load starts, so text such as "abc" leaves the current sheet as it is. On success both
    /// marks are cleared and the load is started without awaiting it.
    /// </summary>
    private void OpenTypedAccount()
    {
        if (!Guid.TryParse(AccountId.Text.Trim(), out var account))
        {
            AccountId.Invalid = true;
            _badAccount.Visible = true;
            return;
        }

        // Sync recomputes the hint's visibility from AccountId.Invalid, so clearing the flag here
        // keeps the hint from coming back on the next rebuild.
        AccountId.Invalid = false;
        _badAccount.Visible = false;
        _ = _payments.LoadAccountAsync(account);
    }

    /// <summary>
    /// RemoveChild detaches each node at once, while QueueFree only frees it at the end of the
    /// frame. Without the detach, old and new controls would share the container for that frame,
    /// and Godot would rename the new ones to avoid name clashes.
    /// </summary>
    private void Clear(Container container)
    {
        // GetChildren returns a separate array, so removing children while iterating it skips
        // none.
        foreach (var child in container.GetChildren())
        {
            container.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Rebuilds the whole desk from _payments.View.Value. An unchanged instance returns at once,
    /// and a page refusal shows a single alert. Otherwise the unapplied alert, the error alert and
    /// the tabs are drawn, then a spinner, nothing, or the selected tab's body, chosen by the load
    /// state.
    /// </summary>
    private void Sync()
    {
        var model = _payments.View.Value;
        // The same reference means this exact model is already on screen.
        if (ReferenceEquals(model, _shown))
        {
            return;
        }

        _shown = model;

        // Only these three containers are emptied; the account bar and the bad-id hint outlive the
        // rebuild.
        Clear(_top);
        Clear(_tabs);
        Clear(_content);

        // Every control of the tab just cleared is gone, so every
        // handle held against one goes with it.
        UnappliedAlert = null;
        Tabs.Clear();
        Requests.Clear();
        Approve.Clear();
        Refuse.Clear();
        Refund.Clear();
        Retry.Clear();

        // Both start hidden, so the refusal branch, which returns early, leaves no account bar
        // showing.
        _accountBar.Visible = false;
        _badAccount.Visible = false;

        // A declined answer outranks everything short of it: the
        // operator asked for a page that was not theirs to read.
        if (_payments.Refusal is { } refusal)
        {
            // No tabs are drawn after this, so the operator cannot switch tabs until a later model
            // lifts the refusal.
            _top.AddChild(new KitAlert(
                AlertKind.Info,
                () => refusal)
            {
                Name = "Refusal",
            });
            return;
        }

        // Needs both the service's flag and a reconciliation report in the model; with the flag
        // but no report, no alert shows.
        if (_payments.UnappliedAlert &&
            model.Reconciliation is { } report)
        {
            // The text takes the total count and the day of the first unapplied entry; with three
            // entries it gets 3 and that first entry's day.
            var day = report.Unapplied[0].Day;
            var count = report.Unapplied.Count;
            // Kept in UnappliedAlert for the driver; its action switches to the reconciliation tab
            // without awaiting.
            UnappliedAlert = new KitAlert(
                AlertKind.Error,
                () => L.Admin.Payments.Unapplied(count, day),
                action: (
                    () => L.Admin.Payments.SeeReconciliation,
                    () => _ = _payments.ShowAsync(PaymentsTab.Reconciliation)))
            {
                Name = "Unapplied",
            };
            _top.AddChild(UnappliedAlert);
        }

        // One failure covers all four tabs, and the retry asks
        // whichever tab is showing again.
        if (model.Error is { } failure)
        {
            // Shown alongside the tabs rather than in their place, so the operator can still
            // change tabs while a failure is on screen.
            _top.AddChild(new KitAlert(
                AlertKind.Error,
                () => L.Errors.ForCode(failure.Code),
                action: (
                    () => L.Common.Retry,
                    () => _ = _payments.OpenAsync()))
            {
                Name = "Error",
            });
        }

        foreach (var tab in TabOrder)
        {
            // The selected tab gets the primary style and the others secondary; on the events tab,
            // only "Tab Events" is primary.
            var button = new KitButton(
                tab == model.Tab ? ButtonKind.Primary : ButtonKind.Secondary,
                () => TabName(tab))
            {
                Name = $"Tab {tab}",
            };
            // C# gives each foreach iteration its own variable, so each button's lambda asks for
            // its own tab.
            button.Pressed += () => _ = _payments.ShowAsync(tab);
            Tabs[tab] = button;
            _tabs.AddChild(button);
        }

        // The account bar shows only on the account tab, and its hint only when the last typed id
        // failed to parse.
        _accountBar.Visible = model.Tab == PaymentsTab.Account;
        _badAccount.Visible = _accountBar.Visible && AccountId.Invalid;

        // Idle and Loading draw a spinner and stop. Failed draws no body, leaving the error alert
        // as the only content. Any other state falls through to the tab switch.
        switch (model.Load)
        {
            case AdminLoad.Idle:
            case AdminLoad.Loading:
                _content.AddChild(new KitSpinner { Name = "Loading" });
                return;

            case AdminLoad.Failed:
                return;
        }

        switch (model.Tab)
        {
            case PaymentsTab.Queue:
                ShowQueue(model);
                break;

            case PaymentsTab.Account:
                ShowAccount(model);
                break;

            case PaymentsTab.Events:
                ShowEvents(model);
                break;

            // Reconciliation and any value not listed above land here.
            default:
                ShowReconciliation(model);
                break;
        }
    }

    /// <summary>
    /// Uses the same default rule as the switch in Sync, so a tab value outside the first three is
    /// named as reconciliation.
    /// </summary>
    private static Msg TabName(PaymentsTab tab) => tab switch
    {
        PaymentsTab.Queue => L.Admin.Payments.TabQueue,
        PaymentsTab.Account => L.Admin.Payments.TabAccount,
        PaymentsTab.Events => L.Admin.Payments.TabEvents,
        _ => L.Admin.Payments.TabReconciliation,
    };

    // ---- queue ----

    private void ShowQueue(PaymentsView view)
    {
        // An empty queue shows one line and registers no rows, so Requests, Approve and Refuse
        // stay empty.
        if (view.Queue.Count == 0)
        {
            _content.AddChild(Line("Empty", () => L.Admin.Payments.QueueEmpty));
            return;
        }

        // Busy is compared with each request id in the hyphenated "D" form, so only the matching
        // row's approve button shows loading.
        var busy = view.Busy;
        // Read once per rebuild; when set, every approve and refuse button in the queue is
        // disabled with this reason.
        var closed = _payments.DecisionRefusal;

        foreach (var item in view.Queue)
        {
            // Captured per iteration, so the button handlers act on this row's request.
            var request = item.Request;
            var id = request.RequestId;

            var row = new VBoxContainer
            {
                Name = $"Request {id:D}",
                ThemeTypeVariation = Variations.GapSm,
            };

            // The account id is written in "D" form: 32 hex digits in five groups joined by
            // hyphens.
            row.AddChild(Line(
                "Asked",
                () => L.Admin.Payments.RequestLine(
                    request.AccountId.ToString("D"),
                    request.ChargeId,
                    request.RequestedAt)));

            row.AddChild(Hint(() => L.Admin.Payments.History));
            // Counts grants, earlier requests and flags together; the no-history line appears only
            // when all three lists are empty.
            var shown = 0;

            // History lists grants first, then earlier refund requests, then flags, each drawn by
            // the same helpers the account tab uses.
            foreach (var grant in item.Payments)
            {
                row.AddChild(GrantLine(grant));
                shown++;
            }

            foreach (var earlier in item.Requests)
            {
                row.AddChild(RequestLine(earlier));
                shown++;
            }

            foreach (var flag in item.Flags)
            {
                row.AddChild(FlagLine(flag));
                shown++;
            }

            if (shown == 0)
            {
                row.AddChild(Line("NoHistory", () => L.Admin.Payments.NoHistory));
            }

            var actions = new HBoxContainer
            {
                ThemeTypeVariation = Variations.GapSm,
            };

            // Approve asks for confirmation in a dialog instead of acting at once.
            var approve = new KitButton(
                ButtonKind.Primary,
                () => L.Admin.Payments.Approve)
            {
                Name = "Approve",
                Loading = busy == id.ToString("D"),
            };
            approve.Pressed += () => AskToApprove(request);

            // Refuse opens the heavy action form; the button itself sends nothing.
            var refuse = new KitButton(
                ButtonKind.Danger,
                () => L.Admin.Payments.Refuse)
            {
                Name = "Refuse",
            };
            refuse.Pressed += () => OpenRefusal(request);

            // Both decision buttons share the reason, while the account button stays enabled so
            // the case can still be looked at.
            if (closed is { } why)
            {
                approve.Off = true;
                approve.DisabledReason = () => why;
                refuse.Off = true;
                refuse.DisabledReason = () => why;
            }

            var account = new KitButton(
                ButtonKind.Secondary,
                () => L.Admin.Payments.OpenAccount)
            {
                Name = "Account",
            };
            // Makes the same call OpenTypedAccount makes after parsing; the account bar's text is
            // left unchanged.
            account.Pressed += () => _ = _payments.LoadAccountAsync(request.AccountId);

            actions.AddChild(approve);
            actions.AddChild(refuse);
            actions.AddChild(account);
            row.AddChild(actions);

            // A repeated request id in the queue overwrites the earlier entry, leaving only the
            // last such row reachable by id.
            Requests[id] = row;
            Approve[id] = approve;
            Refuse[id] = refuse;

            _content.AddChild(row);
            // A divider follows every row, the last one included.
            _content.AddChild(KitDivider.Horizontal());
        }
    }

    /// <summary>
    /// The answer arrives as a callback. Only a confirmed answer starts ApproveAsync; declining
    /// leaves the queue as it is.
    /// </summary>
    private void AskToApprove(RefundRequest request)
    {
        KitConfirmDialog.Ask(
            this,
            title: () => L.Admin.Payments.ApproveTitle,
            message: () => L.Admin.Payments.ApproveMessage(request.ChargeId),
            action: () => L.Admin.Payments.Approve,
            role: AlteTor.App.Kit.DialogRole.Primary,
            answered: confirmed =>
            {
                if (confirmed)
                {
                    _ = _payments.ApproveAsync(request.RequestId);
                }
            });
    }

    // A refusal is a heavy action, so it goes through its form
    // rather than being sent at once.
    private void OpenRefusal(RefundRequest request)
    {
        // The form gets the admin mode and the refuse action key from AdminPayments. Its send
        // delegate passes the request id on together with the two values the form supplies.
        Form = new HeavyActionForm(
            _admin,
            AdminPayments.RefuseAction,
            title: () => L.Admin.Payments.RefuseTitle(request.ChargeId),
            effect: () => L.Admin.Payments.RefuseEffect,
            actionLabel: () => L.Admin.Payments.RefuseAction,
            send: (heavy, cancel) =>
                _payments.RefuseAsync(request.RequestId, heavy, cancel));
        // Cleared when the form reports Done, so the property is non-null only while a form is
        // open.
        Form.Done += () => Form = null;
        Form.Open(this);
    }

    // ---- account ----

    private void ShowAccount(PaymentsView view)
    {
        // No sheet means no account has been loaded yet, so only the prompt shows.
        var sheet = view.Account;
        if (sheet is null)
        {
            _content.AddChild(Line("Prompt", () => L.Admin.Payments.AccountPrompt));
            return;
        }

        // Without Stripe the notice is shown, but the rest of the sheet is still drawn below it.
        if (!sheet.StripeAvailable)
        {
            _content.AddChild(new KitAlert(
                AlertKind.Info,
                () => L.Admin.Payments.StripeUnavailable)
            {
                Name = "NoStripe",
            });
        }

        // Both conditions must hold, so active premium without an end date reads as no premium.
        _content.AddChild(Line(
            "Premium",
            () => sheet.PremiumActive && sheet.PremiumEndsAt is { } ends
                ? L.Admin.Payments.PremiumActive(ends)
                : L.Admin.Payments.PremiumNone));

        _content.AddChild(Line(
            "Customer",
            () => sheet.CustomerId is { } customer
                ? L.Admin.Payments.Customer(customer)
                : L.Admin.Payments.NoCustomer));

        // A null charge list draws no heading at all, while an empty list draws the heading and
        // the no-charges line.
        if (sheet.Charges is { } charges)
        {
            _content.AddChild(KitText.Make(
                TextStyle.Heading,
                () => L.Admin.Payments.Charges));

            if (charges.Count == 0)
            {
                _content.AddChild(Line("NoCharges", () => L.Admin.Payments.NoCharges));
            }

            foreach (var charge in charges)
            {
                _content.AddChild(ChargeRow(charge));
            }
        }

        // The four sections always appear, each with a None line when its list is empty.
        Section(
            "Subscriptions",
            () => L.Admin.Payments.Subscriptions,
            sheet.Subscriptions,
            SubscriptionLine);

        Section(
            "Grants",
            () => L.Admin.Payments.Grants,
            sheet.Grants,
            GrantLine);

        Section(
            "Requests",
            () => L.Admin.Payments.Requests,
            sheet.RefundRequests,
            RequestLine);

        Section(
            "Flags",
            () => L.Admin.Payments.Flags,
            sheet.Flags,
            FlagLine);
    }

    /// <summary>
    /// Builds a named group with a heading, a None line for an empty list and one control per item
    /// from the given factory, then appends the group to the content.
    /// </summary>
    private void Section<T>(
        string name,
        Func<UiText> title,
        IReadOnlyList<T> items,
        Func<T, Control> line)
    {
        var group = new VBoxContainer
        {
            Name = name,
            ThemeTypeVariation = Variations.GapSm,
        };
        group.AddChild(KitText.Make(TextStyle.Heading, title));

        if (items.Count == 0)
        {
            group.AddChild(Line("None", () => L.Admin.Payments.None));
        }

        foreach (var item in items)
        {
            group.AddChild(line(item));
        }

        _content.AddChild(group);
    }

    private Control ChargeRow(StaffCharge charge)
    {
        var row = new HBoxContainer
        {
            Name = $"Charge {charge.ChargeId}",
            ThemeTypeVariation = Variations.GapSm,
        };

        // Status precedence: refunded wins over paid, and paid over unpaid, so a charge both paid
        // and refunded reads as refunded.
        var label = Line(
            "Line",
            () => L.Admin.Payments.ChargeLine(
                charge.ChargeId,
                Money(charge.Amount, charge.Currency),
                charge.ChargedAt,
                _shell.Text(charge.Refunded
                    ? L.Admin.Payments.ChargeRefunded
                    : charge.Paid
                        ? L.Admin.Payments.ChargePaid
                        : L.Admin.Payments.ChargeUnpaid)));

        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);

        // No refund access means no button at all; any other access value draws one that may still
        // be disabled.
        if (charge.Refund != StaffRefundAccess.None)
        {
            var refund = new KitButton(
                ButtonKind.Primary,
                () => L.Admin.Payments.Refund)
            {
                Name = "Refund",
            };

            // The reason a refund of this charge cannot be asked
            // for, said on the control that cannot act.
            if (_payments.RefundRefusal(charge) is { } why)
            {
                refund.Off = true;
                refund.DisabledReason = () => why;
            }

            refund.Pressed += () => OpenRefund(charge);
            // Keyed by charge id; only charges with some refund access appear.
            Refund[charge.ChargeId] = refund;
            row.AddChild(refund);
        }

        return row;
    }

    // A refund in the late window says so in its effect.
    private void OpenRefund(StaffCharge charge)
    {
        // Formatted once when the form opens and reused in both the effect text and the action
        // label.
        var amount = Money(charge.Amount, charge.Currency);
        // Owner-only access is the late window, and it switches the form to the late effect text,
        // which also names the charge.
        var late = charge.Refund == StaffRefundAccess.OwnerOnly;

        // The action key is derived from this charge through AdminPayments.RefundAction.
        Form = new HeavyActionForm(
            _admin,
            AdminPayments.RefundAction(charge),
            title: () => L.Admin.Payments.RefundTitle(charge.ChargeId),
            effect: () => late
                ? L.Admin.Payments.RefundLateEffect(charge.ChargeId, amount)
                : L.Admin.Payments.RefundEffect(amount),
            actionLabel: () => L.Admin.Payments.RefundAction(amount),
            send: (heavy, cancel) =>
                _payments.RefundAsync(charge, heavy, cancel));
        Form.Done += () => Form = null;
        Form.Open(this);
    }

    /// <summary>
    /// Copies the id, days and shell into locals before building the text delegate.
    /// </summary>
    private Control SubscriptionLine(PaymentSubscription subscription)
    {
        var linked = subscription.SubscriptionId;
        var days = subscription.Days;
        var shell = _shell;

        // An inactive subscription, or one with no period end, reads as ended. An active one with
        // an end reads as renewing on that date when Renews is set, and otherwise as ending on it.
        return Line(
            $"Subscription {linked}",
            () => L.Admin.Payments.SubscriptionLine(
                linked,
                days,
                shell.Text(subscription.Active
                    ? subscription.PeriodEnd is { } end
                        ? subscription.Renews
                            ? L.Admin.Payments.SubscriptionRenews(end)
                            : L.Admin.Payments.SubscriptionEnds(end)
                        : L.Admin.Payments.SubscriptionEnded
                    : L.Admin.Payments.SubscriptionEnded)));
    }

    // A grant row, as seen from the queue and the account alike.
    private Control GrantLine(PaymentGrant grant) => Line(
        $"Grant {grant.GrantId:D}",
        () => L.Admin.Payments.GrantLine(
            Named(AdminPayments.SourceName(grant.Source), grant.Source),
            grant.Days,
            grant is { Amount: { } amount, Currency: { } currency }
                ? Money(amount, currency)
                : "-",
            Named(AdminPayments.GrantStatusName(grant.Status), grant.Status),
            grant.StartsAt));

    /// <summary>
    /// Unlike in grant lines, the status goes straight through RequestStatusName, with no fallback
    /// to the raw value.
    /// </summary>
    private Control RequestLine(RefundRequest request) => Line(
        $"Refund {request.RequestId:D}",
        () => L.Admin.Payments.RequestHistoryLine(
            request.ChargeId,
            _shell.Text(AdminPayments.RequestStatusName(request.Status)),
            request.RequestedAt));

    /// <summary>
    /// Named after the flag reference, which the line also shows with its creation time.
    /// </summary>
    private Control FlagLine(AccountFlag flag) => Line(
        $"Flag {flag.Reference}",
        () => L.Admin.Payments.FlagLine(flag.Reference, flag.CreatedAt));

    // ---- events ----

    private void ShowEvents(PaymentsView view)
    {
        // An empty log shows one line and registers no retry buttons.
        if (view.Events.Count == 0)
        {
            _content.AddChild(Line("Empty", () => L.Admin.Payments.EventsEmpty));
            return;
        }

        foreach (var stripeEvent in view.Events)
        {
            var id = stripeEvent.EventId;

            var row = new VBoxContainer
            {
                Name = $"Event {id}",
                ThemeTypeVariation = Variations.GapSm,
            };

            row.AddChild(Line(
                "Line",
                () => L.Admin.Payments.EventLine(
                    stripeEvent.Type,
                    id,
                    stripeEvent.Attempts,
                    stripeEvent.CreatedAt)));

            // A failed event gets its error as a hint under its line.
            if (stripeEvent.Error is { } failure)
            {
                row.AddChild(Hint(() => L.Admin.Payments.EventError(failure)));
            }

            // Once an event id is in Retried, its button reads Retried and is switched off for as
            // long as this model is shown.
            var retried = view.Retried.Contains(id);
            // Loading shows only while Busy equals this event's id.
            var retry = new KitButton(
                ButtonKind.Secondary,
                () => retried ? L.Admin.Payments.Retried : L.Admin.Payments.Retry)
            {
                Name = "Retry",
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
                Off = retried,
                Loading = view.Busy == id,
            };
            retry.Pressed += () => _ = _payments.RetryAsync(id);

            // Keyed by event id; a repeated id keeps only the last button.
            Retry[id] = retry;
            row.AddChild(retry);
            _content.AddChild(row);
        }
    }

    // ---- reconciliation ----

    private void ShowReconciliation(PaymentsView view)
    {
        // A report counts only with both a day and a check time; a missing report, or either value
        // missing, shows the none line.
        if (view.Reconciliation is not { Day: { } day, CheckedAt: { } checkedAt } report)
        {
            _content.AddChild(Line(
                "None",
                () => L.Admin.Payments.ReconciliationNone));
            return;
        }

        _content.AddChild(Line(
            "Checked",
            () => L.Admin.Payments.ReconciliationLine(day, checkedAt)));

        // Each unapplied payment gets its own error alert, named by its Stripe id and placed ahead
        // of the differences.
        foreach (var payment in report.Unapplied)
        {
            _content.AddChild(new KitAlert(
                AlertKind.Error,
                () => L.Admin.Payments.DifferenceUnapplied(
                    payment.Day,
                    Named(AdminPayments.DifferenceName(payment.Kind), payment.Kind),
                    payment.StripeId))
            {
                Name = $"Unapplied {payment.StripeId}",
            });
        }

        // The clean line needs both lists empty; unapplied payments alone keep it away.
        if (report.Differences.Count == 0 && report.Unapplied.Count == 0)
        {
            _content.AddChild(Line(
                "Clean",
                () => L.Admin.Payments.ReconciliationClean));
        }

        // Kind names fall back to the raw kind string when no resource exists for it.
        foreach (var difference in report.Differences)
        {
            _content.AddChild(Line(
                $"Difference {difference.StripeId}",
                () => L.Admin.Payments.DifferenceLine(
                    Named(AdminPayments.DifferenceName(difference.Kind), difference.Kind),
                    difference.StripeId)));
        }

        // Only a positive count draws the link; with 2 failing events, the link names 2 and opens
        // the events tab.
        if (report.FailingEvents > 0)
        {
            var failing = report.FailingEvents;

            _content.AddChild(new KitLink(
                () => L.Admin.Payments.FailingEvents(failing),
                null,
                () => _ = _payments.ShowAsync(PaymentsTab.Events))
            {
                Name = "Failing",
            });
        }
    }
}
