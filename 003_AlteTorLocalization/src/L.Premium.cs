/*
 * Maps named members to Msg values, each built from a fixed dotted key and, where values are
 * needed, a list of named arguments. Every member is an expression-bodied static property or
 * method, so each read constructs a new Msg and nothing is cached or shared between calls. Keys
 * follow the nesting of the static classes, with each class and member name in lower camel case
 * and joined by dots, so L.Admin.Payments.Source.Card carries "admin.payments.source.card". No
 * member checks its inputs: null strings and any double, including negatives or NaN, go into the
 * argument list as given, in parameter order. System supplies DateTimeOffset, the only type from
 * it used here.
 */
using System;

namespace AlteTor.Localization;

public static partial class L
{
  #region Admin
  public static partial class Admin
  {
    public static partial class Maintenance
    {
      /// <summary>
      /// Parameterless members pass only the key to the Msg constructor. Because the property body
      /// runs on every access, two reads of Current construct two Msg values with the same key. The
      /// key is a string literal, so renaming the member does not change the key the Msg carries.
      /// </summary>
      public static AlteTor.Localization.Msg Current => new("admin.maintenance.current");

      public static AlteTor.Localization.Msg CurrentNone => new("admin.maintenance.currentNone");

      /// <summary>
      /// The argument names are string literals that happen to match the parameter names, so
      /// renaming a parameter leaves "at" and "until" unchanged. The list keeps parameter order:
      /// Scheduled(a, b) yields key "admin.maintenance.scheduled" with ("at", a) first and
      /// ("until", b) second. Nothing checks that until falls after at.
      /// </summary>
      public static AlteTor.Localization.Msg Scheduled(DateTimeOffset at, DateTimeOffset until) => new("admin.maintenance.scheduled", [new("at", at), new("until", until)]);

      /// <summary>
      /// Same shape as Scheduled, with its own key, so the two can carry identical timestamps and
      /// differ only in the key.
      /// </summary>
      public static AlteTor.Localization.Msg Started(DateTimeOffset at, DateTimeOffset until) => new("admin.maintenance.started", [new("at", at), new("until", until)]);

      /// <summary>
      /// Ended and Cancelled each take a single timestamp, passed under the name "at".
      /// </summary>
      public static AlteTor.Localization.Msg Ended(DateTimeOffset at) => new("admin.maintenance.ended", [new("at", at)]);

      public static AlteTor.Localization.Msg Cancelled(DateTimeOffset at) => new("admin.maintenance.cancelled", [new("at", at)]);

      /// <summary>
      /// StartNow, StartTitle, StartEffect and StartAction make up one group of four keys. End and
      /// Cancel below repeat the same base, Title, Effect and Action layout under their own
      /// prefixes, and Schedule repeats it with an Effect that takes arguments.
      /// </summary>
      public static AlteTor.Localization.Msg StartNow => new("admin.maintenance.startNow");

      public static AlteTor.Localization.Msg StartTitle => new("admin.maintenance.startTitle");

      public static AlteTor.Localization.Msg StartEffect => new("admin.maintenance.startEffect");

      public static AlteTor.Localization.Msg StartAction => new("admin.maintenance.startAction");

      public static AlteTor.Localization.Msg End => new("admin.maintenance.end");

      public static AlteTor.Localization.Msg EndTitle => new("admin.maintenance.endTitle");

      public static AlteTor.Localization.Msg EndEffect => new("admin.maintenance.endEffect");

      public static AlteTor.Localization.Msg EndAction => new("admin.maintenance.endAction");

      public static AlteTor.Localization.Msg Cancel => new("admin.maintenance.cancel");

      public static AlteTor.Localization.Msg CancelTitle => new("admin.maintenance.cancelTitle");

      public static AlteTor.Localization.Msg CancelEffect => new("admin.maintenance.cancelEffect");

      public static AlteTor.Localization.Msg CancelAction => new("admin.maintenance.cancelAction");

      public static AlteTor.Localization.Msg NewTitle => new("admin.maintenance.newTitle");

      /// <summary>
      /// MessagePtBr and MessageEn are two separate keys, one for each suffix, not a single key
      /// that takes a language argument.
      /// </summary>
      public static AlteTor.Localization.Msg MessagePtBr => new("admin.maintenance.messagePtBr");

      public static AlteTor.Localization.Msg MessageEn => new("admin.maintenance.messageEn");

      /// <summary>
      /// The zone is passed as a plain string under "zone", not as a time-zone object, so no
      /// conversion happens here.
      /// </summary>
      public static AlteTor.Localization.Msg StartsAt(string zone) => new("admin.maintenance.startsAt", [new("zone", zone)]);

      public static AlteTor.Localization.Msg Minutes => new("admin.maintenance.minutes");

      public static AlteTor.Localization.Msg Schedule => new("admin.maintenance.schedule");

      public static AlteTor.Localization.Msg ScheduleTitle => new("admin.maintenance.scheduleTitle");

      /// <summary>
      /// Minutes is a double, so an int converts implicitly: ScheduleEffect(t, 90) passes ("at", t)
      /// and ("minutes", 90.0).
      /// </summary>
      public static AlteTor.Localization.Msg ScheduleEffect(DateTimeOffset at, double minutes) => new("admin.maintenance.scheduleEffect", [new("at", at), new("minutes", minutes)]);

      public static AlteTor.Localization.Msg ScheduleAction => new("admin.maintenance.scheduleAction");

      /// <summary>
      /// MessageMissing through MinutesInvalid are parameterless validation keys. They carry no
      /// limit values, so any length or time bound a caller enforces appears in none of these Msg
      /// values.
      /// </summary>
      public static AlteTor.Localization.Msg MessageMissing => new("admin.maintenance.messageMissing");

      public static AlteTor.Localization.Msg MessageTooLong => new("admin.maintenance.messageTooLong");

      public static AlteTor.Localization.Msg StartInvalid => new("admin.maintenance.startInvalid");

      public static AlteTor.Localization.Msg StartPast => new("admin.maintenance.startPast");

      public static AlteTor.Localization.Msg StartTooFar => new("admin.maintenance.startTooFar");

      public static AlteTor.Localization.Msg MinutesInvalid => new("admin.maintenance.minutesInvalid");

      public static AlteTor.Localization.Msg OpenWindow => new("admin.maintenance.openWindow");

      public static AlteTor.Localization.Msg Windows => new("admin.maintenance.windows");

      public static AlteTor.Localization.Msg WindowsEmpty => new("admin.maintenance.windowsEmpty");

      /// <summary>
      /// Both values are strings and are passed in the order state, message.
      /// </summary>
      public static AlteTor.Localization.Msg WindowLine(string state, string message) => new("admin.maintenance.windowLine", [new("state", state), new("message", message)]);

      public static AlteTor.Localization.Msg Pauses => new("admin.maintenance.pauses");

      public static AlteTor.Localization.Msg PausesEmpty => new("admin.maintenance.pausesEmpty");

      /// <summary>
      /// The parameter name from is allowed because it is only a keyword inside query expressions.
      /// The three arguments are passed in the order reason, from, to.
      /// </summary>
      public static AlteTor.Localization.Msg PauseLine(string reason, DateTimeOffset from, DateTimeOffset to) => new("admin.maintenance.pauseLine", [new("reason", reason), new("from", from), new("to", to)]);
    }
    /// <summary>
    /// Payments is not declared partial, so all of its members must appear in this one declaration.
    /// Its nested classes add one more key segment each, for sources, grant and request statuses,
    /// and reconciliation difference kinds.
    /// </summary>
    public static class Payments
    {
      public static AlteTor.Localization.Msg Title => new("admin.payments.title");

      public static AlteTor.Localization.Msg About => new("admin.payments.about");

      public static AlteTor.Localization.Msg TabQueue => new("admin.payments.tabQueue");

      public static AlteTor.Localization.Msg TabAccount => new("admin.payments.tabAccount");

      public static AlteTor.Localization.Msg TabEvents => new("admin.payments.tabEvents");

      public static AlteTor.Localization.Msg TabReconciliation => new("admin.payments.tabReconciliation");

      /// <summary>
      /// The count is a double and the day is a string, not a date. Unapplied(3, d) passes
      /// ("count", 3.0) and ("day", d).
      /// </summary>
      public static AlteTor.Localization.Msg Unapplied(double count, string day) => new("admin.payments.unapplied", [new("count", count), new("day", day)]);

      public static AlteTor.Localization.Msg SeeReconciliation => new("admin.payments.seeReconciliation");

      public static AlteTor.Localization.Msg QueueEmpty => new("admin.payments.queueEmpty");

      /// <summary>
      /// The arguments are passed in the order account, charge, at, all under names equal to the
      /// parameters.
      /// </summary>
      public static AlteTor.Localization.Msg RequestLine(string account, string charge, DateTimeOffset at) => new("admin.payments.requestLine", [new("account", account), new("charge", charge), new("at", at)]);

      public static AlteTor.Localization.Msg History => new("admin.payments.history");

      public static AlteTor.Localization.Msg NoHistory => new("admin.payments.noHistory");

      /// <summary>
      /// With five arguments this takes the most of any member here. Source and status are plain
      /// strings, separate from the Msg values in the Source and GrantStatus classes below, and
      /// days is a double, so an int count converts implicitly.
      /// </summary>
      public static AlteTor.Localization.Msg GrantLine(string source, double days, string amount, string status, DateTimeOffset at) => new("admin.payments.grantLine", [new("source", source), new("days", days), new("amount", amount), new("status", status), new("at", at)]);

      public static AlteTor.Localization.Msg RequestHistoryLine(string charge, string status, DateTimeOffset at) => new("admin.payments.requestHistoryLine", [new("charge", charge), new("status", status), new("at", at)]);

      /// <summary>
      /// The reference is passed as a string, paired with the time it carries.
      /// </summary>
      public static AlteTor.Localization.Msg FlagLine(string reference, DateTimeOffset at) => new("admin.payments.flagLine", [new("reference", reference), new("at", at)]);

      public static AlteTor.Localization.Msg Approve => new("admin.payments.approve");

      public static AlteTor.Localization.Msg ApproveTitle => new("admin.payments.approveTitle");

      /// <summary>
      /// Approve has no Effect or Action keys. Its confirmation body is this separate key, which
      /// takes the charge.
      /// </summary>
      public static AlteTor.Localization.Msg ApproveMessage(string charge) => new("admin.payments.approveMessage", [new("charge", charge)]);

      public static AlteTor.Localization.Msg Refuse => new("admin.payments.refuse");

      /// <summary>
      /// Unlike ApproveTitle, the refuse title takes the charge, while RefuseEffect and
      /// RefuseAction take nothing.
      /// </summary>
      public static AlteTor.Localization.Msg RefuseTitle(string charge) => new("admin.payments.refuseTitle", [new("charge", charge)]);

      public static AlteTor.Localization.Msg RefuseEffect => new("admin.payments.refuseEffect");

      public static AlteTor.Localization.Msg RefuseAction => new("admin.payments.refuseAction");

      public static AlteTor.Localization.Msg OpenAccount => new("admin.payments.openAccount");

      public static AlteTor.Localization.Msg AccountId => new("admin.payments.accountId");

      public static AlteTor.Localization.Msg Open => new("admin.payments.open");

      public static AlteTor.Localization.Msg BadAccount => new("admin.payments.badAccount");

      public static AlteTor.Localization.Msg AccountPrompt => new("admin.payments.accountPrompt");

      public static AlteTor.Localization.Msg StripeUnavailable => new("admin.payments.stripeUnavailable");

      /// <summary>
      /// PremiumActive carries the timestamp under "at", and PremiumNone is its parameterless
      /// counterpart.
      /// </summary>
      public static AlteTor.Localization.Msg PremiumActive(DateTimeOffset at) => new("admin.payments.premiumActive", [new("at", at)]);

      public static AlteTor.Localization.Msg PremiumNone => new("admin.payments.premiumNone");

      public static AlteTor.Localization.Msg Customer(string id) => new("admin.payments.customer", [new("id", id)]);

      public static AlteTor.Localization.Msg NoCustomer => new("admin.payments.noCustomer");

      public static AlteTor.Localization.Msg Charges => new("admin.payments.charges");

      public static AlteTor.Localization.Msg NoCharges => new("admin.payments.noCharges");

      /// <summary>
      /// State is a string here. ChargePaid, ChargeRefunded and ChargeUnpaid below are independent
      /// keys, not values this method picks among.
      /// </summary>
      public static AlteTor.Localization.Msg ChargeLine(string charge, string amount, DateTimeOffset at, string state) => new("admin.payments.chargeLine", [new("charge", charge), new("amount", amount), new("at", at), new("state", state)]);

      public static AlteTor.Localization.Msg ChargePaid => new("admin.payments.chargePaid");

      public static AlteTor.Localization.Msg ChargeRefunded => new("admin.payments.chargeRefunded");

      public static AlteTor.Localization.Msg ChargeUnpaid => new("admin.payments.chargeUnpaid");

      public static AlteTor.Localization.Msg Refund => new("admin.payments.refund");

      public static AlteTor.Localization.Msg RefundTitle(string charge) => new("admin.payments.refundTitle", [new("charge", charge)]);

      /// <summary>
      /// RefundEffect and RefundLateEffect are distinct keys. RefundLateEffect adds the charge
      /// ahead of the amount, and nothing here decides which of the two applies.
      /// </summary>
      public static AlteTor.Localization.Msg RefundEffect(string amount) => new("admin.payments.refundEffect", [new("amount", amount)]);

      public static AlteTor.Localization.Msg RefundLateEffect(string charge, string amount) => new("admin.payments.refundLateEffect", [new("charge", charge), new("amount", amount)]);

      /// <summary>
      /// The amount is passed again for the action label, so the title, effect and action keys each
      /// receive their own copy of the arguments they use.
      /// </summary>
      public static AlteTor.Localization.Msg RefundAction(string amount) => new("admin.payments.refundAction", [new("amount", amount)]);

      public static AlteTor.Localization.Msg NotRefundable => new("admin.payments.notRefundable");

      public static AlteTor.Localization.Msg Subscriptions => new("admin.payments.subscriptions");

      /// <summary>
      /// Id and state are strings and days is a double, passed in that order.
      /// </summary>
      public static AlteTor.Localization.Msg SubscriptionLine(string id, double days, string state) => new("admin.payments.subscriptionLine", [new("id", id), new("days", days), new("state", state)]);

      /// <summary>
      /// Renews and Ends each take one timestamp, while SubscriptionEnded takes none.
      /// </summary>
      public static AlteTor.Localization.Msg SubscriptionRenews(DateTimeOffset at) => new("admin.payments.subscriptionRenews", [new("at", at)]);

      public static AlteTor.Localization.Msg SubscriptionEnds(DateTimeOffset at) => new("admin.payments.subscriptionEnds", [new("at", at)]);

      public static AlteTor.Localization.Msg SubscriptionEnded => new("admin.payments.subscriptionEnded");

      public static AlteTor.Localization.Msg Grants => new("admin.payments.grants");

      public static AlteTor.Localization.Msg Requests => new("admin.payments.requests");

      public static AlteTor.Localization.Msg Flags => new("admin.payments.flags");

      /// <summary>
      /// A generic empty key, separate from the specific ones such as QueueEmpty, NoHistory,
      /// NoCharges and EventsEmpty.
      /// </summary>
      public static AlteTor.Localization.Msg None => new("admin.payments.none");

      public static AlteTor.Localization.Msg EventsEmpty => new("admin.payments.eventsEmpty");

      /// <summary>
      /// Attempts is a double like the other counts in this class, passed third, between id and at.
      /// </summary>
      public static AlteTor.Localization.Msg EventLine(string type, string id, double attempts, DateTimeOffset at) => new("admin.payments.eventLine", [new("type", type), new("id", id), new("attempts", attempts), new("at", at)]);

      public static AlteTor.Localization.Msg EventError(string error) => new("admin.payments.eventError", [new("error", error)]);

      public static AlteTor.Localization.Msg Retry => new("admin.payments.retry");

      public static AlteTor.Localization.Msg Retried => new("admin.payments.retried");

      public static AlteTor.Localization.Msg ReconciliationNone => new("admin.payments.reconciliationNone");

      /// <summary>
      /// Day travels as a string alongside the at timestamp, so the two are not derived from one
      /// another here.
      /// </summary>
      public static AlteTor.Localization.Msg ReconciliationLine(string day, DateTimeOffset at) => new("admin.payments.reconciliationLine", [new("day", day), new("at", at)]);

      public static AlteTor.Localization.Msg ReconciliationClean => new("admin.payments.reconciliationClean");

      /// <summary>
      /// DifferenceUnapplied takes the same kind and id as DifferenceLine, with day placed first in
      /// both its parameters and its argument list.
      /// </summary>
      public static AlteTor.Localization.Msg DifferenceLine(string kind, string id) => new("admin.payments.differenceLine", [new("kind", kind), new("id", id)]);

      public static AlteTor.Localization.Msg DifferenceUnapplied(string day, string kind, string id) => new("admin.payments.differenceUnapplied", [new("day", day), new("kind", kind), new("id", id)]);

      /// <summary>
      /// FailingEvents(2) passes ("count", 2.0) under "admin.payments.failingEvents".
      /// </summary>
      public static AlteTor.Localization.Msg FailingEvents(double count) => new("admin.payments.failingEvents", [new("count", count)]);
      /// <summary>
      /// Each key here carries the extra "source" segment, giving four keys such as
      /// "admin.payments.source.pix".
      /// </summary>
      public static class Source
      {
        public static AlteTor.Localization.Msg Card => new("admin.payments.source.card");

        public static AlteTor.Localization.Msg Pix => new("admin.payments.source.pix");

        public static AlteTor.Localization.Msg Renewal => new("admin.payments.source.renewal");

        public static AlteTor.Localization.Msg Manual => new("admin.payments.source.manual");
      }
      /// <summary>
      /// There are three grant status keys: active, refunded and revoked.
      /// </summary>
      public static class GrantStatus
      {
        public static AlteTor.Localization.Msg Active => new("admin.payments.grantStatus.active");

        public static AlteTor.Localization.Msg Refunded => new("admin.payments.grantStatus.refunded");

        public static AlteTor.Localization.Msg Revoked => new("admin.payments.grantStatus.revoked");
      }
      /// <summary>
      /// There are three request status keys: pending, approved and refused.
      /// </summary>
      public static class RequestStatus
      {
        public static AlteTor.Localization.Msg Pending => new("admin.payments.requestStatus.pending");

        public static AlteTor.Localization.Msg Approved => new("admin.payments.requestStatus.approved");

        public static AlteTor.Localization.Msg Refused => new("admin.payments.requestStatus.refused");
      }
      /// <summary>
      /// There are five difference kind keys. Their names are camel-cased into the final segment,
      /// for example "admin.payments.differenceKind.sessionNotGranted".
      /// </summary>
      public static class DifferenceKind
      {
        public static AlteTor.Localization.Msg SessionNotGranted => new("admin.payments.differenceKind.sessionNotGranted");

        public static AlteTor.Localization.Msg RenewalNotGranted => new("admin.payments.differenceKind.renewalNotGranted");

        public static AlteTor.Localization.Msg RefundNotApplied => new("admin.payments.differenceKind.refundNotApplied");

        public static AlteTor.Localization.Msg PartialRefund => new("admin.payments.differenceKind.partialRefund");

        public static AlteTor.Localization.Msg DisputeNotApplied => new("admin.payments.differenceKind.disputeNotApplied");
      }
    }
  }
  #endregion
  #region Premium
  /// <summary>
  /// Inside the nested classes, the simple name Premium can resolve to a nested member rather than
  /// this class: Plan.Premium is a method, Compare.Premium a property and Gate.Premium a class.
  /// Code written inside them that means this outer class has to write L.Premium.
  /// </summary>
  public static class Premium
  {
    public static AlteTor.Localization.Msg Title => new("premium.title");

    public static AlteTor.Localization.Msg About => new("premium.about");

    public static AlteTor.Localization.Msg Awaiting => new("premium.awaiting");
    /// <summary>
    /// Badge has a parameterless Free key, an Until key that takes a timestamp, and a Hint key.
    /// </summary>
    public static class Badge
    {
      public static AlteTor.Localization.Msg Free => new("premium.badge.free");

      public static AlteTor.Localization.Msg Until(DateTimeOffset at) => new("premium.badge.until", [new("at", at)]);

      public static AlteTor.Localization.Msg Hint => new("premium.badge.hint");
    }
    public static class Plan
    {
      public static AlteTor.Localization.Msg Free => new("premium.plan.free");

      /// <summary>
      /// A member may share the name of an outer type, just not of its immediately enclosing type,
      /// so a method named Premium can sit inside Plan.
      /// </summary>
      public static AlteTor.Localization.Msg Premium(DateTimeOffset at) => new("premium.plan.premium", [new("at", at)]);

      /// <summary>
      /// Frozen takes the same single timestamp as Premium and differs from it only in the key.
      /// </summary>
      public static AlteTor.Localization.Msg Frozen(DateTimeOffset at) => new("premium.plan.frozen", [new("at", at)]);

      public static AlteTor.Localization.Msg SameGame => new("premium.plan.sameGame");
    }
    public static class Compare
    {
      public static AlteTor.Localization.Msg Title => new("premium.compare.title");

      public static AlteTor.Localization.Msg Free => new("premium.compare.free");

      public static AlteTor.Localization.Msg Premium => new("premium.compare.premium");

      public static AlteTor.Localization.Msg NoCap => new("premium.compare.noCap");

      public static AlteTor.Localization.Msg PremiumOnly => new("premium.compare.premiumOnly");

      /// <summary>
      /// Cap and Used both take a double count under "count", so an int converts implicitly.
      /// </summary>
      public static AlteTor.Localization.Msg Cap(double count) => new("premium.compare.cap", [new("count", count)]);

      public static AlteTor.Localization.Msg Used(double count) => new("premium.compare.used", [new("count", count)]);
    }
    /// <summary>
    /// Limited has five keys. Gate.Free and Gate.Premium below cover four of them and have no
    /// Stations counterpart.
    /// </summary>
    public static class Limited
    {
      public static AlteTor.Localization.Msg ProductiveBuildings => new("premium.limited.productiveBuildings");

      public static AlteTor.Localization.Msg Bases => new("premium.limited.bases");

      public static AlteTor.Localization.Msg OpenOrders => new("premium.limited.openOrders");

      public static AlteTor.Localization.Msg OpenContracts => new("premium.limited.openContracts");

      public static AlteTor.Localization.Msg Stations => new("premium.limited.stations");
    }
    public static class Offer
    {
      public static AlteTor.Localization.Msg Title => new("premium.offer.title");

      /// <summary>
      /// Card and Pix share the signature (days, price). Card(30, p) passes ("days", 30.0) and
      /// ("price", p), with price as a string.
      /// </summary>
      public static AlteTor.Localization.Msg Card(double days, string price) => new("premium.offer.card", [new("days", days), new("price", price)]);

      public static AlteTor.Localization.Msg Pix(double days, string price) => new("premium.offer.pix", [new("days", days), new("price", price)]);

      public static AlteTor.Localization.Msg Unavailable => new("premium.offer.unavailable");

      public static AlteTor.Localization.Msg Where => new("premium.offer.where");
    }
    public static class Renewal
    {
      public static AlteTor.Localization.Msg Title => new("premium.renewal.title");

      /// <summary>
      /// The arguments are passed as days first and at second. Off and None are separate
      /// parameterless keys.
      /// </summary>
      public static AlteTor.Localization.Msg On(double days, DateTimeOffset at) => new("premium.renewal.on", [new("days", days), new("at", at)]);

      public static AlteTor.Localization.Msg Off => new("premium.renewal.off");

      public static AlteTor.Localization.Msg None => new("premium.renewal.none");
    }
    /// <summary>
    /// Inside Actions, the simple name Renewal means the property below, not the sibling
    /// Premium.Renewal class.
    /// </summary>
    public static class Actions
    {
      public static AlteTor.Localization.Msg Buy => new("premium.actions.buy");

      public static AlteTor.Localization.Msg Renewal => new("premium.actions.renewal");

      public static AlteTor.Localization.Msg Refund => new("premium.actions.refund");

      public static AlteTor.Localization.Msg Terms => new("premium.actions.terms");

      public static AlteTor.Localization.Msg Opening => new("premium.actions.opening");
    }
    public static class Purchases
    {
      public static AlteTor.Localization.Msg Title => new("premium.purchases.title");

      public static AlteTor.Localization.Msg None => new("premium.purchases.none");

      /// <summary>
      /// Paid carries days, price and at, while Manual below leaves out the price.
      /// </summary>
      public static AlteTor.Localization.Msg Paid(double days, string price, DateTimeOffset at) => new("premium.purchases.paid", [new("days", days), new("price", price), new("at", at)]);

      public static AlteTor.Localization.Msg Manual(double days, DateTimeOffset at) => new("premium.purchases.manual", [new("days", days), new("at", at)]);

      /// <summary>
      /// The countdown arrives as text, so no remaining time is computed here.
      /// </summary>
      public static AlteTor.Localization.Msg Refundable(string countdown) => new("premium.purchases.refundable", [new("countdown", countdown)]);

      public static AlteTor.Localization.Msg InReview => new("premium.purchases.inReview");

      /// <summary>
      /// RefundedCard and RefundedPix share the single price parameter and differ only in the key.
      /// </summary>
      public static AlteTor.Localization.Msg RefundedCard(string price) => new("premium.purchases.refundedCard", [new("price", price)]);

      public static AlteTor.Localization.Msg RefundedPix(string price) => new("premium.purchases.refundedPix", [new("price", price)]);

      public static AlteTor.Localization.Msg Revoked => new("premium.purchases.revoked");

      public static AlteTor.Localization.Msg RefundsUnknown => new("premium.purchases.refundsUnknown");
    }
    /// <summary>
    /// Gate holds two parameterless keys plus the parallel Free and Premium classes of capped
    /// messages.
    /// </summary>
    public static class Gate
    {
      public static AlteTor.Localization.Msg RequiresPremium => new("premium.gate.requiresPremium");

      public static AlteTor.Localization.Msg SeePremium => new("premium.gate.seePremium");
      /// <summary>
      /// Each method passes used before max. ProductiveBuildings(2, 3) yields key
      /// "premium.gate.free.productiveBuildings" with ("used", 2.0) and ("max", 3.0). Nothing
      /// compares used against max.
      /// </summary>
      public static class Free
      {
        public static AlteTor.Localization.Msg ProductiveBuildings(double used, double max) => new("premium.gate.free.productiveBuildings", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg Bases(double used, double max) => new("premium.gate.free.bases", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg OpenOrders(double used, double max) => new("premium.gate.free.openOrders", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg OpenContracts(double used, double max) => new("premium.gate.free.openContracts", [new("used", used), new("max", max)]);
      }
      /// <summary>
      /// Gate.Premium mirrors Free member for member with the same signatures, so switching between
      /// them changes only the "free" or "premium" key segment.
      /// </summary>
      public static class Premium
      {
        public static AlteTor.Localization.Msg ProductiveBuildings(double used, double max) => new("premium.gate.premium.productiveBuildings", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg Bases(double used, double max) => new("premium.gate.premium.bases", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg OpenOrders(double used, double max) => new("premium.gate.premium.openOrders", [new("used", used), new("max", max)]);

        public static AlteTor.Localization.Msg OpenContracts(double used, double max) => new("premium.gate.premium.openContracts", [new("used", used), new("max", max)]);
      }
    }
  }
  #endregion
  #region Branches
  /// <summary>
  /// Branches keys mix labels with parameterised lines. Stage takes a string, and the count and
  /// quantity parameters are doubles.
  /// </summary>
  public static class Branches
  {
    public static AlteTor.Localization.Msg Title => new("branches.title");

    public static AlteTor.Localization.Msg About => new("branches.about");

    public static AlteTor.Localization.Msg Stage(string stage) => new("branches.stage", [new("stage", stage)]);

    public static AlteTor.Localization.Msg Buildings => new("branches.buildings");

    /// <summary>
    /// Count comes before name, so Building(4, n) passes ("count", 4.0) and then ("name", n).
    /// </summary>
    public static AlteTor.Localization.Msg Building(double count, string name) => new("branches.building", [new("count", count), new("name", name)]);

    public static AlteTor.Localization.Msg Ship(string name) => new("branches.ship", [new("name", name)]);

    public static AlteTor.Localization.Msg Stock => new("branches.stock");

    /// <summary>
    /// StockTonnes and StockUnits share a signature and differ only in the key. Their argument is
    /// named "quantity", unlike "qty" in Catalog.AmountTonnes, so the two families do not pass the
    /// same argument names.
    /// </summary>
    public static AlteTor.Localization.Msg StockTonnes(double quantity, string name) => new("branches.stockTonnes", [new("quantity", quantity), new("name", name)]);

    public static AlteTor.Localization.Msg StockUnits(double quantity, string name) => new("branches.stockUnits", [new("quantity", quantity), new("name", name)]);

    public static AlteTor.Localization.Msg StockNone => new("branches.stockNone");

    public static AlteTor.Localization.Msg Food => new("branches.food");

    public static AlteTor.Localization.Msg Empty => new("branches.empty");
  }
  #endregion
  #region Catalog
  /// <summary>
  /// Within Catalog, some nested member names shadow other members. Inside BuildingKind, Storage
  /// and Power mean its own properties rather than the Storage class or the Power method, and
  /// Premium here is a property.
  /// </summary>
  public static class Catalog
  {
    public static AlteTor.Localization.Msg Title => new("catalog.title");

    /// <summary>
    /// Name and code are passed in that order, both as strings.
    /// </summary>
    public static AlteTor.Localization.Msg WithCode(string name, string code) => new("catalog.withCode", [new("name", name), new("code", code)]);

    public static AlteTor.Localization.Msg About => new("catalog.about");

    public static AlteTor.Localization.Msg Search => new("catalog.search");

    public static AlteTor.Localization.Msg Items => new("catalog.items");

    public static AlteTor.Localization.Msg Recipes => new("catalog.recipes");

    public static AlteTor.Localization.Msg BuildingsTitle => new("catalog.buildingsTitle");

    /// <summary>
    /// The query is passed under "query" exactly as received.
    /// </summary>
    public static AlteTor.Localization.Msg NoMatch(string query) => new("catalog.noMatch", [new("query", query)]);

    public static AlteTor.Localization.Msg Pick => new("catalog.pick");

    /// <summary>
    /// VersionBundle pairs the hash with a timestamp, while VersionBuild below carries the hash
    /// alone.
    /// </summary>
    public static AlteTor.Localization.Msg VersionBundle(string hash, DateTimeOffset at) => new("catalog.versionBundle", [new("hash", hash), new("at", at)]);

    public static AlteTor.Localization.Msg VersionBuild(string hash) => new("catalog.versionBuild", [new("hash", hash)]);

    public static AlteTor.Localization.Msg Stale => new("catalog.stale");

    public static AlteTor.Localization.Msg LoadFailed => new("catalog.loadFailed");

    /// <summary>
    /// Kind and storage are strings, separate from the Msg values in the Kind and Storage classes
    /// below.
    /// </summary>
    public static AlteTor.Localization.Msg KindLine(string kind, string storage) => new("catalog.kindLine", [new("kind", kind), new("storage", storage)]);

    /// <summary>
    /// PerTonne and PerUnit share (mass, volume) and differ only in the key.
    /// </summary>
    public static AlteTor.Localization.Msg PerTonne(double mass, double volume) => new("catalog.perTonne", [new("mass", mass), new("volume", volume)]);

    public static AlteTor.Localization.Msg PerUnit(double mass, double volume) => new("catalog.perUnit", [new("mass", mass), new("volume", volume)]);

    public static AlteTor.Localization.Msg Final => new("catalog.final");

    public static AlteTor.Localization.Msg MadeBy => new("catalog.madeBy");

    public static AlteTor.Localization.Msg UsedBy => new("catalog.usedBy");

    public static AlteTor.Localization.Msg None => new("catalog.none");

    public static AlteTor.Localization.Msg MadeIn => new("catalog.madeIn");

    /// <summary>
    /// Batch takes hours as a double, while Continuous is its parameterless alternative.
    /// </summary>
    public static AlteTor.Localization.Msg Batch(double hours) => new("catalog.batch", [new("hours", hours)]);

    public static AlteTor.Localization.Msg Continuous => new("catalog.continuous");

    public static AlteTor.Localization.Msg Inputs => new("catalog.inputs");

    public static AlteTor.Localization.Msg Outputs => new("catalog.outputs");

    /// <summary>
    /// These use the argument name "qty". AmountTonnes(2.5, n) passes ("qty", 2.5) and ("name", n).
    /// </summary>
    public static AlteTor.Localization.Msg AmountTonnes(double qty, string name) => new("catalog.amountTonnes", [new("qty", qty), new("name", name)]);

    public static AlteTor.Localization.Msg AmountUnits(double qty, string name) => new("catalog.amountUnits", [new("qty", qty), new("name", name)]);

    /// <summary>
    /// EnergyUsed and EnergyMade share the single mwh parameter, passed under "mwh".
    /// </summary>
    public static AlteTor.Localization.Msg EnergyUsed(double mwh) => new("catalog.energyUsed", [new("mwh", mwh)]);

    public static AlteTor.Localization.Msg EnergyMade(double mwh) => new("catalog.energyMade", [new("mwh", mwh)]);

    public static AlteTor.Localization.Msg Slots(double slots) => new("catalog.slots", [new("slots", slots)]);

    /// <summary>
    /// The two doubles are passed in the order op, tec under those same names.
    /// </summary>
    public static AlteTor.Localization.Msg Workers(double op, double tec) => new("catalog.workers", [new("op", op), new("tec", tec)]);

    public static AlteTor.Localization.Msg Power(double mw) => new("catalog.power", [new("mw", mw)]);

    public static AlteTor.Localization.Msg Premium => new("catalog.premium");
    /// <summary>
    /// There are nine item kind keys, from raw to shipModule, each under the "catalog.kind" prefix.
    /// </summary>
    public static class Kind
    {
      public static AlteTor.Localization.Msg Raw => new("catalog.kind.raw");

      public static AlteTor.Localization.Msg Processed => new("catalog.kind.processed");

      public static AlteTor.Localization.Msg Component => new("catalog.kind.component");

      public static AlteTor.Localization.Msg Equipment => new("catalog.kind.equipment");

      public static AlteTor.Localization.Msg Consumer => new("catalog.kind.consumer");

      public static AlteTor.Localization.Msg Food => new("catalog.kind.food");

      public static AlteTor.Localization.Msg Byproduct => new("catalog.kind.byproduct");

      public static AlteTor.Localization.Msg Waste => new("catalog.kind.waste");

      public static AlteTor.Localization.Msg ShipModule => new("catalog.kind.shipModule");
    }
    /// <summary>
    /// There are four storage keys: bulk, general, liquid and gas.
    /// </summary>
    public static class Storage
    {
      public static AlteTor.Localization.Msg Bulk => new("catalog.storage.bulk");

      public static AlteTor.Localization.Msg General => new("catalog.storage.general");

      public static AlteTor.Localization.Msg Liquid => new("catalog.storage.liquid");

      public static AlteTor.Localization.Msg Gas => new("catalog.storage.gas");
    }
    /// <summary>
    /// There are eleven building kind keys. Its Power and Storage properties share names with
    /// Catalog members, and the keys differ through the "buildingKind" segment.
    /// </summary>
    public static class BuildingKind
    {
      public static AlteTor.Localization.Msg Extraction => new("catalog.buildingKind.extraction");

      public static AlteTor.Localization.Msg Fabrication => new("catalog.buildingKind.fabrication");

      public static AlteTor.Localization.Msg Logistics => new("catalog.buildingKind.logistics");

      public static AlteTor.Localization.Msg Power => new("catalog.buildingKind.power");

      public static AlteTor.Localization.Msg Exchange => new("catalog.buildingKind.exchange");

      public static AlteTor.Localization.Msg Farm => new("catalog.buildingKind.farm");

      public static AlteTor.Localization.Msg Shipyard => new("catalog.buildingKind.shipyard");

      public static AlteTor.Localization.Msg Station => new("catalog.buildingKind.station");

      public static AlteTor.Localization.Msg Processing => new("catalog.buildingKind.processing");

      public static AlteTor.Localization.Msg Storage => new("catalog.buildingKind.storage");

      public static AlteTor.Localization.Msg Housing => new("catalog.buildingKind.housing");
    }
  }
  #endregion
  #region Planner
  public static partial class Planner
  {
    public static AlteTor.Localization.Msg Title => new("planner.title");

    public static AlteTor.Localization.Msg About => new("planner.about");

    public static AlteTor.Localization.Msg Pick => new("planner.pick");

    /// <summary>
    /// The hash is the only argument, passed under "hash".
    /// </summary>
    public static AlteTor.Localization.Msg Footer(string hash) => new("planner.footer", [new("hash", hash)]);
    /// <summary>
    /// Form holds label keys for item, quantity, period and environment, with Hour, Day and
    /// AnyEnvironment as option keys. ItemRequired and QuantityRequired are plain validation keys
    /// with no arguments, so no rule is enforced here.
    /// </summary>
    public static class Form
    {
      public static AlteTor.Localization.Msg Item => new("planner.form.item");

      public static AlteTor.Localization.Msg ItemSearch => new("planner.form.itemSearch");

      public static AlteTor.Localization.Msg ItemRequired => new("planner.form.itemRequired");

      public static AlteTor.Localization.Msg Quantity => new("planner.form.quantity");

      public static AlteTor.Localization.Msg QuantityRequired => new("planner.form.quantityRequired");

      public static AlteTor.Localization.Msg QuantityHint => new("planner.form.quantityHint");

      public static AlteTor.Localization.Msg Period => new("planner.form.period");

      public static AlteTor.Localization.Msg Hour => new("planner.form.hour");

      public static AlteTor.Localization.Msg Day => new("planner.form.day");

      public static AlteTor.Localization.Msg Environment => new("planner.form.environment");

      public static AlteTor.Localization.Msg AnyEnvironment => new("planner.form.anyEnvironment");

      public static AlteTor.Localization.Msg Submit => new("planner.form.submit");
    }
  }
  #endregion
}
