/*
 * Builds localization messages: each member of the nested static classes under L returns a new Msg
 * made of a fixed dotted key plus, for methods, a collection of MsgArg values in parameter order.
 * Parameterless entries are expression-bodied properties that pass null for the arguments. Methods
 * wrap each parameter in a MsgArg whose name string equals the parameter name. No state is shared
 * and no call order is needed, because each access rebuilds its Msg. The enums that follow are not
 * referenced by the messages here.
 */
namespace AlteTor.Localization;

public static partial class L
{
    public static partial class Planner
    {
        /// <summary>
        /// Inside L.Planner, an unqualified Environment resolves to this nested class rather than
        /// System.Environment. Inside Bottleneck, the same name resolves to Bottleneck's own
        /// Environment method.
        /// </summary>
        public static class Environment
        {
            /// <summary>
            /// Every key is the dotted path of the nested classes and the member below L,
            /// each with a lower-case first letter. For example, Planner.Environment.Fertile gives
            /// planner.environment.fertile, so the key can be read off the member path.
            /// </summary>
            public static Msg Fertile => new Msg("planner.environment.fertile", null);
            /// <summary>
            /// Bare entries pass null, not an empty collection, so any code reading a Msg's
            /// arguments has to allow for null. Because the property body is an expression, each
            /// access builds a new Msg rather than returning a stored one.
            /// </summary>
            public static Msg Garden => new Msg("planner.environment.garden", null);
            public static Msg Airless => new Msg("planner.environment.airless", null);
            public static Msg Icy => new Msg("planner.environment.icy", null);
        }

        /// <summary>
        /// The four Heading entries differ only by unit and period in the key and share the
        /// argument order qty then name. For example, TonnesDay(12.5, "Iron") carries qty=12.5
        /// followed by name=Iron.
        /// </summary>
        public static class Heading
        {
            /// <summary>
            /// With two or more arguments, a new list is built in parameter order on every call.
            /// No two messages share argument storage.
            /// </summary>
            public static Msg TonnesDay(double qty, string name) => new Msg("planner.heading.tonnesDay", [new MsgArg("qty", qty), new MsgArg("name", name)]);
            /// <summary>
            /// The MsgArg names are string literals. Renaming the C# parameter qty leaves the
            /// placeholder name qty unchanged; only editing the literal changes it.
            /// </summary>
            public static Msg TonnesHour(double qty, string name) => new Msg("planner.heading.tonnesHour", [new MsgArg("qty", qty), new MsgArg("name", name)]);
            public static Msg UnitsDay(double qty, string name) => new Msg("planner.heading.unitsDay", [new MsgArg("qty", qty), new MsgArg("name", name)]);
            public static Msg UnitsHour(double qty, string name) => new Msg("planner.heading.unitsHour", [new MsgArg("qty", qty), new MsgArg("name", name)]);
        }

        /// <summary>
        /// Amount carries only the quantity, with no item name and no day or hour period in its
        /// keys.
        /// </summary>
        public static class Amount
        {
            /// <summary>
            /// A single argument goes into a one-element list of its own.
            /// </summary>
            public static Msg Tonnes(double qty) => new Msg("planner.amount.tonnes", [new MsgArg("qty", qty)]);
            public static Msg Units(double qty) => new Msg("planner.amount.units", [new MsgArg("qty", qty)]);
        }

        /// <summary>
        /// NotFound passes the item as text, while Rate and Invalid carry no arguments.
        /// </summary>
        public static class Error
        {
            public static Msg NotFound(string item) => new Msg("planner.error.notFound", [new MsgArg("item", item)]);
            public static Msg Rate => new Msg("planner.error.rate", null);
            public static Msg Invalid => new Msg("planner.error.invalid", null);
        }

        /// <summary>
        /// Energy and Workers put name before percent, the reverse of Heading's quantity-first
        /// order. For example, Energy("Smelter", 40) carries name=Smelter, then percent=40.
        /// </summary>
        public static class Bottleneck
        {
            public static Msg Title => new Msg("planner.bottleneck.title", null);
            public static Msg None => new Msg("planner.bottleneck.none", null);
            public static Msg Energy(string name, double percent) => new Msg("planner.bottleneck.energy", [new MsgArg("name", name), new MsgArg("percent", percent)]);
            public static Msg Workers(string name, double percent) => new Msg("planner.bottleneck.workers", [new MsgArg("name", name), new MsgArg("percent", percent)]);
            /// <summary>
            /// The environments argument is a single string rather than a collection, so any
            /// joining of several environment names happens before this call.
            /// </summary>
            public static Msg Environment(string name, string environments) => new Msg("planner.bottleneck.environment", [new MsgArg("name", name), new MsgArg("environments", environments)]);
            public static Msg NoRecipe(string name) => new Msg("planner.bottleneck.noRecipe", [new MsgArg("name", name)]);
            public static Msg Unknown(string name) => new Msg("planner.bottleneck.unknown", [new MsgArg("name", name)]);
        }

        /// <summary>
        /// WorkerHours takes two doubles, op then tec. Swapping them at a call site compiles
        /// without error and silently swaps the two values in the message.
        /// </summary>
        public static class Totals
        {
            public static Msg Title => new Msg("planner.totals.title", null);
            public static Msg WorkerHours(double op, double tec) => new Msg("planner.totals.workerHours", [new MsgArg("op", op), new MsgArg("tec", tec)]);
            /// <summary>
            /// Power and Energy each carry one value here, whereas Tree.Power puts mw and mwh into
            /// a single message.
            /// </summary>
            public static Msg Power(double mw) => new Msg("planner.totals.power", [new MsgArg("mw", mw)]);
            public static Msg Energy(double mwh) => new Msg("planner.totals.energy", [new MsgArg("mwh", mwh)]);
            public static Msg Raw => new Msg("planner.totals.raw", null);
            public static Msg Buildings => new Msg("planner.totals.buildings", null);
            /// <summary>
            /// Because copies is a double, a fractional count such as 2.5 reaches the MsgArg
            /// unrounded. It comes before name, so Copies(2.5, "Mill") carries copies=2.5, then
            /// name=Mill.
            /// </summary>
            public static Msg Copies(double copies, string name) => new Msg("planner.totals.copies", [new MsgArg("copies", copies), new MsgArg("name", name)]);
        }

        /// <summary>
        /// Both Money entries are bare and take no arguments.
        /// </summary>
        public static class Money
        {
            public static Msg NoMarkets => new Msg("planner.money.noMarkets", null);
            public static Msg Unknown => new Msg("planner.money.unknown", null);
        }

        /// <summary>
        /// TitleDay and TitleHour follow the same day and hour split as the Heading entries.
        /// </summary>
        public static class Tree
        {
            public static Msg TitleDay => new Msg("planner.tree.titleDay", null);
            public static Msg TitleHour => new Msg("planner.tree.titleHour", null);
            /// <summary>
            /// Made carries three arguments in the order recipe, copies, building. For example,
            /// Made("Steel", 3, "Furnace") carries recipe=Steel, copies=3, building=Furnace.
            /// </summary>
            public static Msg Made(string recipe, double copies, string building) => new Msg("planner.tree.made", [new MsgArg("recipe", recipe), new MsgArg("copies", copies), new MsgArg("building", building)]);
            public static Msg Power(double mw, double mwh) => new Msg("planner.tree.power", [new MsgArg("mw", mw), new MsgArg("mwh", mwh)]);
            /// <summary>
            /// Like environments in Bottleneck.Environment, list arrives as one preformatted
            /// string.
            /// </summary>
            public static Msg ByProducts(string list) => new Msg("planner.tree.byProducts", [new MsgArg("list", list)]);
            public static Msg Source => new Msg("planner.tree.source", null);
            public static Msg NoRecipe => new Msg("planner.tree.noRecipe", null);
            public static Msg Cycle => new Msg("planner.tree.cycle", null);
            public static Msg NoInputs => new Msg("planner.tree.noInputs", null);
            public static Msg Route => new Msg("planner.tree.route", null);
            /// <summary>
            /// Open and Close are a bare pair with no arguments.
            /// </summary>
            public static Msg Open => new Msg("planner.tree.open", null);
            public static Msg Close => new Msg("planner.tree.close", null);
        }
    }

    /// <summary>
    /// This class is unrelated to ArgumentKind.Time. Inside L, an unqualified Time names
    /// this class.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Compound entries take each part as a separate double, and splitting a total is left to
        /// the caller. For example, 135 minutes becomes HoursMinutes(2, 15), giving hours=2 and
        /// minutes=15.
        /// </summary>
        public static class Duration
        {
            public static Msg Seconds(double seconds) => new Msg("time.duration.seconds", [new MsgArg("seconds", seconds)]);
            public static Msg Minutes(double minutes) => new Msg("time.duration.minutes", [new MsgArg("minutes", minutes)]);
            /// <summary>
            /// Minutes come before seconds, matching the order in the key name.
            /// </summary>
            public static Msg MinutesSeconds(double minutes, double seconds) => new Msg("time.duration.minutesSeconds", [new MsgArg("minutes", minutes), new MsgArg("seconds", seconds)]);
            public static Msg Hours(double hours) => new Msg("time.duration.hours", [new MsgArg("hours", hours)]);
            public static Msg HoursMinutes(double hours, double minutes) => new Msg("time.duration.hoursMinutes", [new MsgArg("hours", hours), new MsgArg("minutes", minutes)]);
            public static Msg Days(double days) => new Msg("time.duration.days", [new MsgArg("days", days)]);
            public static Msg DaysHours(double days, double hours) => new Msg("time.duration.daysHours", [new MsgArg("days", days), new MsgArg("hours", hours)]);
        }

        /// <summary>
        /// Past and future forms share the argument name count, and only the key tells them apart.
        /// MinutesAgo(5) and InMinutes(5) carry identical arguments.
        /// </summary>
        public static class Relative
        {
            /// <summary>
            /// Now and Soon are bare and carry no count.
            /// </summary>
            public static Msg Now => new Msg("time.relative.now", null);
            public static Msg MinutesAgo(double count) => new Msg("time.relative.minutesAgo", [new MsgArg("count", count)]);
            public static Msg HoursAgo(double count) => new Msg("time.relative.hoursAgo", [new MsgArg("count", count)]);
            public static Msg DaysAgo(double count) => new Msg("time.relative.daysAgo", [new MsgArg("count", count)]);
            public static Msg Soon => new Msg("time.relative.soon", null);
            public static Msg InMinutes(double count) => new Msg("time.relative.inMinutes", [new MsgArg("count", count)]);
            public static Msg InHours(double count) => new Msg("time.relative.inHours", [new MsgArg("count", count)]);
            public static Msg InDays(double count) => new Msg("time.relative.inDays", [new MsgArg("count", count)]);
        }
    }

    /// <summary>
    /// Many Kit entries take numbers as strings (minimum, maximum, count, percent, position), so
    /// those values are formatted before the message is built.
    /// </summary>
    public static class Kit
    {
        public static class Field
        {
            public static Msg Described(string name, string hint) => new Msg("kit.field.described", [new MsgArg("name", name), new MsgArg("hint", hint)]);
        }

        public static class Number
        {
            /// <summary>
            /// The example value is text, so it reaches the message exactly as the caller formatted
            /// it.
            /// </summary>
            public static Msg NotANumber(string example) => new Msg("kit.number.notANumber", [new MsgArg("example", example)]);
            public static Msg WholeNumber(string example) => new Msg("kit.number.wholeNumber", [new MsgArg("example", example)]);
            /// <summary>
            /// Unlike the other Number entries, count here is a double rather than text.
            /// </summary>
            public static Msg TooManyDecimals(double count) => new Msg("kit.number.tooManyDecimals", [new MsgArg("count", count)]);
            public static Msg BelowMinimum(string minimum) => new Msg("kit.number.belowMinimum", [new MsgArg("minimum", minimum)]);
            public static Msg AboveMaximum(string maximum) => new Msg("kit.number.aboveMaximum", [new MsgArg("maximum", maximum)]);
            /// <summary>
            /// Range carries minimum then maximum. For example, Range("1", "10") carries minimum=1,
            /// then maximum=10.
            /// </summary>
            public static Msg Range(string minimum, string maximum) => new Msg("kit.number.range", [new MsgArg("minimum", minimum), new MsgArg("maximum", maximum)]);
            public static Msg AtLeast(string minimum) => new Msg("kit.number.atLeast", [new MsgArg("minimum", minimum)]);
            public static Msg AtMost(string maximum) => new Msg("kit.number.atMost", [new MsgArg("maximum", maximum)]);
            /// <summary>
            /// Maximum is bare, while FillMaximum carries the maximum value as text.
            /// </summary>
            public static Msg Maximum => new Msg("kit.number.maximum", null);
            public static Msg FillMaximum(string maximum) => new Msg("kit.number.fillMaximum", [new MsgArg("maximum", maximum)]);
        }

        public static class Edit
        {
            /// <summary>
            /// All Edit entries are bare and take no arguments.
            /// </summary>
            public static Msg Undo => new Msg("kit.edit.undo", null);
            public static Msg Redo => new Msg("kit.edit.redo", null);
            public static Msg Cut => new Msg("kit.edit.cut", null);
            public static Msg Copy => new Msg("kit.edit.copy", null);
            public static Msg Paste => new Msg("kit.edit.paste", null);
            public static Msg SelectAll => new Msg("kit.edit.selectAll", null);
            public static Msg NothingToUndo => new Msg("kit.edit.nothingToUndo", null);
            public static Msg NothingToRedo => new Msg("kit.edit.nothingToRedo", null);
            public static Msg NoSelection => new Msg("kit.edit.noSelection", null);
            public static Msg EmptyClipboard => new Msg("kit.edit.emptyClipboard", null);
            /// <summary>
            /// Secret, like ReadOnly below it, is an argument-free entry in the same group as the
            /// edit actions.
            /// </summary>
            public static Msg Secret => new Msg("kit.edit.secret", null);
            public static Msg ReadOnly => new Msg("kit.edit.readOnly", null);
        }

        public static class Password
        {
            public static Msg Show => new Msg("kit.password.show", null);
            public static Msg Hide => new Msg("kit.password.hide", null);
            /// <summary>
            /// The three Password entries take no arguments.
            /// </summary>
            public static Msg CapsLock => new Msg("kit.password.capsLock", null);
        }

        public static class Select
        {
            public static Msg Choose => new Msg("kit.select.choose", null);
            public static Msg Search => new Msg("kit.select.search", null);
            /// <summary>
            /// The search text is passed through as query without change.
            /// </summary>
            public static Msg NoMatch(string query) => new Msg("kit.select.noMatch", [new MsgArg("query", query)]);
        }

        public static class Code
        {
            /// <summary>
            /// Position and count are both strings. For example, Digit("2", "6") carries position=2
            /// and count=6 as text, not as numbers.
            /// </summary>
            public static Msg Digit(string position, string count) => new Msg("kit.code.digit", [new MsgArg("position", position), new MsgArg("count", count)]);
        }

        public static class Dialog
        {
            public static Msg Cancel => new Msg("kit.dialog.cancel", null);
        }

        public static class Alert
        {
            public static Msg Info => new Msg("kit.alert.info", null);
            public static Msg Success => new Msg("kit.alert.success", null);
            public static Msg Warning => new Msg("kit.alert.warning", null);
            public static Msg Error => new Msg("kit.alert.error", null);
        }

        public static class Connection
        {
            /// <summary>
            /// The state is passed as a string, so any mapping from a connection value to text
            /// happens before this call.
            /// </summary>
            public static Msg Label(string state) => new Msg("kit.connection.label", [new MsgArg("state", state)]);
        }

        public static class Progress
        {
            /// <summary>
            /// Here percent is text, whereas Planner.Bottleneck takes percent as a double.
            /// </summary>
            public static Msg Done(string percent) => new Msg("kit.progress.done", [new MsgArg("percent", percent)]);
            public static Msg Working => new Msg("kit.progress.working", null);
        }

        public static class Slider
        {
            public static Msg Exact => new Msg("kit.slider.exact", null);
            /// <summary>
            /// ExactOf adds a label argument to the otherwise bare Exact entry.
            /// </summary>
            public static Msg ExactOf(string label) => new Msg("kit.slider.exactOf", [new MsgArg("label", label)]);
        }

        public static class Link
        {
            public static Msg External => new Msg("kit.link.external", null);
        }

        public static class Tag
        {
            public static Msg Remove(string tag) => new Msg("kit.tag.remove", [new MsgArg("tag", tag)]);
        }

        public static class Badge
        {
            /// <summary>
            /// The count is a string, so a value such as "9+" can be passed as it is.
            /// </summary>
            public static Msg More(string count) => new Msg("kit.badge.more", [new MsgArg("count", count)]);
        }

        public static class Menu
        {
            public static Msg Label => new Msg("kit.menu.label", null);
        }
    }

    /// <summary>
    /// Art has a single group, Viewer, so all of its keys begin with art.viewer.
    /// </summary>
    public static class Art
    {
        public static class Viewer
        {
            public static Msg Title => new Msg("art.viewer.title", null);
            public static Msg Provisional => new Msg("art.viewer.provisional", null);
            /// <summary>
            /// Level mixes types: level is text and count is a double, in that order.
            /// </summary>
            public static Msg Level(string level, double count) => new Msg("art.viewer.level", [new MsgArg("level", level), new MsgArg("count", count)]);
            public static Msg Impostor(double count) => new Msg("art.viewer.impostor", [new MsgArg("count", count)]);
            public static Msg NoImpostor => new Msg("art.viewer.noImpostor", null);
        }
    }

    public static class Feedback
    {
        /// <summary>
        /// Form holds the feedback form's entries; the entries with arguments pair text and double
        /// values as listed below.
        /// </summary>
        public static class Form
        {
            public static Msg Title => new Msg("feedback.form.title", null);
            public static Msg About => new Msg("feedback.form.about", null);
            public static Msg Kind => new Msg("feedback.form.kind", null);
            public static Msg KindRequired => new Msg("feedback.form.kindRequired", null);
            public static Msg Summary => new Msg("feedback.form.summary", null);
            public static Msg SummaryRequired => new Msg("feedback.form.summaryRequired", null);
            public static Msg Description => new Msg("feedback.form.description", null);
            public static Msg DescriptionHint => new Msg("feedback.form.descriptionHint", null);
            public static Msg DescriptionRequired => new Msg("feedback.form.descriptionRequired", null);
            /// <summary>
            /// Counter carries count then max. For example, 120 of 500 characters gives count=120,
            /// then max=500.
            /// </summary>
            public static Msg Counter(double count, double max) => new Msg("feedback.form.counter", [new MsgArg("count", count), new MsgArg("max", max)]);
            /// <summary>
            /// TooLong puts max before over, the reverse of Counter's leading count. For example,
            /// TooLong(500, 30) carries max=500, then over=30.
            /// </summary>
            public static Msg TooLong(double max, double over) => new Msg("feedback.form.tooLong", [new MsgArg("max", max), new MsgArg("over", over)]);
            public static Msg ReplyEmail => new Msg("feedback.form.replyEmail", null);
            public static Msg NoReply => new Msg("feedback.form.noReply", null);
            public static Msg WithReply => new Msg("feedback.form.withReply", null);
            public static Msg Images => new Msg("feedback.form.images", null);
            public static Msg NoImages => new Msg("feedback.form.noImages", null);
            public static Msg ImagesWarning => new Msg("feedback.form.imagesWarning", null);
            /// <summary>
            /// ImageOf carries position then count. For example, ImageOf(2, 3) carries position=2
            /// and count=3.
            /// </summary>
            public static Msg ImageOf(double position, double count) => new Msg("feedback.form.imageOf", [new MsgArg("position", position), new MsgArg("count", count)]);
            public static Msg Edit => new Msg("feedback.form.edit", null);
            public static Msg Retake => new Msg("feedback.form.retake", null);
            public static Msg Add => new Msg("feedback.form.add", null);
            public static Msg Remove => new Msg("feedback.form.remove", null);
            public static Msg RetakeHint => new Msg("feedback.form.retakeHint", null);
            public static Msg AfterCrash => new Msg("feedback.form.afterCrash", null);
            /// <summary>
            /// The code is passed as text, not as a number.
            /// </summary>
            public static Msg ErrorCode(string code) => new Msg("feedback.form.errorCode", [new MsgArg("code", code)]);
            public static Msg Technical => new Msg("feedback.form.technical", null);
            public static Msg ShowPayload => new Msg("feedback.form.showPayload", null);
            public static Msg Send => new Msg("feedback.form.send", null);
            public static Msg CancelSending => new Msg("feedback.form.cancelSending", null);
            public static Msg Discard => new Msg("feedback.form.discard", null);
            public static Msg DiscardConfirm => new Msg("feedback.form.discardConfirm", null);
            public static Msg DraftRestored => new Msg("feedback.form.draftRestored", null);
            public static Msg SignedOut => new Msg("feedback.form.signedOut", null);
            public static Msg Preparing => new Msg("feedback.form.preparing", null);
            /// <summary>
            /// Refused here carries a reason, whereas Toast.Refused is bare, even though the two
            /// keys share the last segment refused.
            /// </summary>
            public static Msg Refused(string reason) => new Msg("feedback.form.refused", [new MsgArg("reason", reason)]);

            /// <summary>
            /// Kinds is nested one level deeper, so its keys have four segments, such as
            /// feedback.form.kinds.problem.
            /// </summary>
            public static class Kinds
            {
                public static Msg Problem => new Msg("feedback.form.kinds.problem", null);
                public static Msg Suggestion => new Msg("feedback.form.kinds.suggestion", null);
                public static Msg Balance => new Msg("feedback.form.kinds.balance", null);
                public static Msg Text => new Msg("feedback.form.kinds.text", null);
                public static Msg Performance => new Msg("feedback.form.kinds.performance", null);
                public static Msg Account => new Msg("feedback.form.kinds.account", null);
                public static Msg Other => new Msg("feedback.form.kinds.other", null);
            }
        }

        /// <summary>
        /// All Editor entries are bare, and their keys are separate from kit.edit.undo even where
        /// the names match.
        /// </summary>
        public static class Editor
        {
            public static Msg Title => new Msg("feedback.editor.title", null);
            public static Msg Crop => new Msg("feedback.editor.crop", null);
            public static Msg CropHint => new Msg("feedback.editor.cropHint", null);
            public static Msg Cover => new Msg("feedback.editor.cover", null);
            public static Msg CoverHint => new Msg("feedback.editor.coverHint", null);
            public static Msg Undo => new Msg("feedback.editor.undo", null);
            public static Msg Reset => new Msg("feedback.editor.reset", null);
            public static Msg Done => new Msg("feedback.editor.done", null);
        }

        public static class Payload
        {
            public static Msg Title => new Msg("feedback.payload.title", null);
            public static Msg Body => new Msg("feedback.payload.body", null);
            /// <summary>
            /// The count is a double, so a plural form can depend on its numeric value.
            /// </summary>
            public static Msg Images(double count) => new Msg("feedback.payload.images", [new MsgArg("count", count)]);
            public static Msg Copy => new Msg("feedback.payload.copy", null);
            public static Msg Copied => new Msg("feedback.payload.copied", null);
        }

        public static class Toast
        {
            public static Msg Sent => new Msg("feedback.toast.sent", null);
            public static Msg SeeMine => new Msg("feedback.toast.seeMine", null);
            public static Msg Queued => new Msg("feedback.toast.queued", null);
            /// <summary>
            /// The DateTimeOffset is wrapped as is, so the offset and instant travel with the
            /// message rather than preformatted text.
            /// </summary>
            public static Msg RateLimited(System.DateTimeOffset at) => new Msg("feedback.toast.rateLimited", [new MsgArg("at", at)]);
            public static Msg Refused => new Msg("feedback.toast.refused", null);
        }

        public static class Mine
        {
            public static Msg Title => new Msg("feedback.mine.title", null);
            public static Msg About => new Msg("feedback.mine.about", null);
            public static Msg Empty => new Msg("feedback.mine.empty", null);
            public static Msg SignedOut => new Msg("feedback.mine.signedOut", null);
            public static Msg LoadMore => new Msg("feedback.mine.loadMore", null);
            /// <summary>
            /// SentAt wraps the DateTimeOffset directly, the same way RateLimited does.
            /// </summary>
            public static Msg SentAt(System.DateTimeOffset at) => new Msg("feedback.mine.sentAt", [new MsgArg("at", at)]);
            public static Msg Replies(double count) => new Msg("feedback.mine.replies", [new MsgArg("count", count)]);
            public static Msg Pending => new Msg("feedback.mine.pending", null);
            public static Msg Waiting => new Msg("feedback.mine.waiting", null);
            /// <summary>
            /// WaitingUntil carries a DateTimeOffset, while Waiting and WaitingSignIn are bare.
            /// </summary>
            public static Msg WaitingUntil(System.DateTimeOffset at) => new Msg("feedback.mine.waitingUntil", [new MsgArg("at", at)]);
            public static Msg WaitingSignIn => new Msg("feedback.mine.waitingSignIn", null);
            public static Msg SendingNow => new Msg("feedback.mine.sendingNow", null);
            public static Msg Discard => new Msg("feedback.mine.discard", null);
            public static Msg UnknownKind => new Msg("feedback.mine.unknownKind", null);
        }

        /// <summary>
        /// Unknown sits beside the three named statuses and takes no arguments.
        /// </summary>
        public static class Status
        {
            public static Msg Received => new Msg("feedback.status.received", null);
            public static Msg InAnalysis => new Msg("feedback.status.inAnalysis", null);
            public static Msg Resolved => new Msg("feedback.status.resolved", null);
            public static Msg Unknown => new Msg("feedback.status.unknown", null);
        }

        public static class Detail
        {
            public static Msg Title => new Msg("feedback.detail.title", null);
            public static Msg About => new Msg("feedback.detail.about", null);
            public static Msg Timeline => new Msg("feedback.detail.timeline", null);
            public static Msg Sent => new Msg("feedback.detail.sent", null);
            /// <summary>
            /// The status is passed as text, so turning a Status entry into a string happens before
            /// this call.
            /// </summary>
            public static Msg StatusChanged(string status) => new Msg("feedback.detail.statusChanged", [new MsgArg("status", status)]);
            public static Msg Reply => new Msg("feedback.detail.reply", null);
            public static Msg Comment => new Msg("feedback.detail.comment", null);
            public static Msg CommentLabel => new Msg("feedback.detail.commentLabel", null);
            public static Msg CommentHint => new Msg("feedback.detail.commentHint", null);
            public static Msg CommentRequired => new Msg("feedback.detail.commentRequired", null);
            public static Msg SendComment => new Msg("feedback.detail.sendComment", null);
            public static Msg NoImages => new Msg("feedback.detail.noImages", null);
            public static Msg NotFound => new Msg("feedback.detail.notFound", null);
        }
    }

    /// <summary>
    /// Maintenance groups the banner, duration and screen entries under keys that begin with
    /// maintenance.
    /// </summary>
    public static class Maintenance
    {
        public static class Banner
        {
            /// <summary>
            /// The countdown time is preformatted text, unlike the Duration entries below, which
            /// take numbers.
            /// </summary>
            public static Msg Countdown(string time) => new Msg("maintenance.banner.countdown", [new MsgArg("time", time)]);
            public static Msg Starting => new Msg("maintenance.banner.starting", null);
            public static Msg Collapse => new Msg("maintenance.banner.collapse", null);
            public static Msg CollapseHint => new Msg("maintenance.banner.collapseHint", null);
        }

        /// <summary>
        /// This Duration is separate from Time.Duration. Here Hours takes hours and minutes
        /// together under one key, whereas Time.Duration.Hours takes hours alone.
        /// </summary>
        public static class Duration
        {
            public static Msg Seconds(double seconds) => new Msg("maintenance.duration.seconds", [new MsgArg("seconds", seconds)]);
            public static Msg Minutes(double minutes) => new Msg("maintenance.duration.minutes", [new MsgArg("minutes", minutes)]);
            public static Msg Hours(double hours, double minutes) => new Msg("maintenance.duration.hours", [new MsgArg("hours", hours), new MsgArg("minutes", minutes)]);
        }

        public static class Screen
        {
            public static Msg Title => new Msg("maintenance.screen.title", null);
            /// <summary>
            /// Until takes a DateTimeOffset, while UntilHint takes an already formatted utc string.
            /// </summary>
            public static Msg Until(System.DateTimeOffset at) => new Msg("maintenance.screen.until", [new MsgArg("at", at)]);
            public static Msg UntilHint(string utc) => new Msg("maintenance.screen.untilHint", [new MsgArg("utc", utc)]);
            public static Msg Waiting => new Msg("maintenance.screen.waiting", null);
        }
    }
}

/// <summary>
/// The members take the underlying int values 0 to 4 in declaration order, from Text=0 to Time=4.
/// Inserting or reordering members changes these values for any code that stores or compares them
/// as numbers.
/// </summary>
public enum ArgumentKind
{
    Text,
    Plural,
    Number,
    Date,
    Time,
}

/// <summary>
/// Short is 0, Medium is 1 and Long is 2, following declaration order.
/// </summary>
public enum DateStyle
{
    Short,
    Medium,
    Long,
}

/// <summary>
/// LeftToRight is 0, so a default TextDirection value is LeftToRight.
/// </summary>
public enum TextDirection
{
    LeftToRight,
    RightToLeft,
}

/// <summary>
/// H12 is 0 and H23 is 1, so a default HourCycle value is H12.
/// </summary>
public enum HourCycle
{
    H12,
    H23,
}

/// <summary>
/// TimeStyle has Short and Medium but no Long, so DateStyle.Long has no counterpart here.
/// </summary>
public enum TimeStyle
{
    Short,
    Medium,
}
