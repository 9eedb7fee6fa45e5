using System;
using AlteTor.Localization;

namespace AlteTor.Localization;

public static partial class L
{
    public static partial class Update
    {
        public static partial class Banner
        {
            // A line whose parent is the numbers bar: counter + install button
            // + chevron. Reads as one unit of progress; not three cards stacked.

            public static Msg LastMinute(string version) => new("update.banner.lastMinute",
                [new MsgArg("version", version)]);

            /// <summary>
            /// Each banner state is its own key with the same single "version" argument. The
            /// version arrives already formatted as text, and nothing here checks it for null or
            /// empty.
            /// </summary>
            public static Msg Downloading(string version) => new("update.banner.downloading",
                [new MsgArg("version", version)]);

            /// <summary>
            /// Same argument as Downloading, so calling the wrong one still compiles and only the
            /// wording changes. The state is chosen by the member, not by a value.
            /// </summary>
            public static Msg Ready(string version) => new("update.banner.ready",
                [new MsgArg("version", version)]);

            /// <summary>
            /// A property written with =&gt; builds a new Msg on every read. Nothing is cached, so
            /// each access yields a fresh value.
            /// </summary>
            public static Msg InstallNow => new("update.banner.installNow");

            /// <summary>Downloading, ETA fits the window — no countdown (mockup-16).</summary>
            public static Msg DownloadingEstimate(string version, string remaining) => new(
                "update.banner.downloadingEstimate",
                [new MsgArg("version", version),
                new MsgArg("remaining", remaining)]);

            /// <summary>Downloading, ETA past the window — counter frozen at 0, the
            /// shortfall named in minutes (mockup-16).</summary>
            public static Msg DownloadingLate(string version, string countdown, string remaining) => new(
                "update.banner.downloadingLate",
                [new MsgArg("version", version),
                new MsgArg("countdown", countdown),
                new MsgArg("remaining", remaining)]);

            public static Msg Collapse => new("update.banner.collapse");
            public static Msg CollapseHint => new("update.banner.collapseHint");
        }

        /// <summary>
        /// Unlike Update and Banner, Indicator is not partial, so every member it has is declared
        /// here.
        /// </summary>
        public static class Indicator
        {
            /// <summary>
            /// The banner's LastMinute needs a version, while the indicator's takes none. The two
            /// are separate keys and not interchangeable even though they share a name.
            /// </summary>
            public static Msg Scheduled(string countdown) => new("update.indicator.scheduled",
                [new MsgArg("countdown", countdown)]);

            public static Msg LastMinute => new("update.indicator.lastMinute");
        }
    }

    /// <summary>
    /// Three argless states. Mapping a live connection state to one of them is the caller's job;
    /// nothing here does it.
    /// </summary>
    public static class Connection
    {
        // The pip beside the menu makes one job defensible: it carries the connection
        // state. Only the changing states cost a word; "Connected" is the quiet default.
        public static Msg Connected => new("connection.connected");
        public static Msg Connecting => new("connection.connecting");
        public static Msg Disconnected => new("connection.disconnected");
    }

    public static class Shell
    {
        // burger menu ----------------------------------------------------------

        public static Msg Menu => new("shell.menu");
        public static Msg MenuHint => new("shell.menuHint");
        public static Msg CollapseAll => new("shell.collapseAll");
        public static Msg RestoreAll => new("shell.restoreAll");
        public static Msg ReopenClosed => new("shell.reopenClosed");
        public static Msg ReopenLast => new("shell.reopenLast");
        public static Msg NothingClosed => new("shell.nothingClosed");
        public static Msg Layouts => new("shell.layouts");
        public static Msg RestoreLayout => new("shell.restoreLayout");
        public static Msg Shortcuts => new("shell.shortcuts");
        public static Msg Settings => new("shell.settings");

        /// <summary>Feedback … was her label — naming a process, not her question.</summary>
        public static Msg SendFeedback => new("shell.sendFeedback");
        /// <summary>Open a submission of her own.</summary>
        public static Msg MyFeedback => new("shell.myFeedback");

        public static Msg Help => new("shell.help");
        /// <summary>Reset-is-remembered announcements.</summary>
        public static Msg SettingsRecovered => new("shell.settingsRecovered");
        public static Msg ShortcutsReset => new("shell.shortcutsReset");
        public static Msg Encyclopedia => new("shell.encyclopedia");
        public static Msg PreviewBuild => new("shell.previewBuild");
        public static Msg About => new("shell.about");
        public static Msg SignOut => new("shell.signOut");
        public static Msg Quit => new("shell.quit");

        public static Msg Undo => new("shell.undo");

        /// <summary>Snackbar — a click closed several at once; what restoring brings back.</summary>
        public static Msg TabsClosed(double count) => new("shell.tabsClosed", [new MsgArg("count", count)]);

        /// <summary>Deletion banner — nobody knows it scheduled itself; the actions
        /// reuse settings.account (deletionCancel / deletionCancelled).</summary>
        public static class DeletionBanner
        {
            /// <summary>
            /// The instant is passed unformatted with its offset. Picking the date format and time
            /// zone is left to whatever renders the Msg.
            /// </summary>
            public static Msg Text(DateTimeOffset at) => new("shell.deletionBanner.text", [new MsgArg("at", at)]);
            public static Msg Cancel => new("shell.deletionBanner.cancel");
        }

        /// <summary>Tabs exist but none active — the same Continue she always uses, named here.</summary>
        public static class AllClosed
        {
            public static Msg Title => new("shell.allClosed.title");
            public static Msg Body => new("shell.allClosed.body");
            public static Msg Reopen => new("shell.allClosed.reopen");
            public static Msg Restore => new("shell.allClosed.restore");
        }

        /// <summary>Banner that finds her where the harvest did — always a direct person,
        /// never a same-person-as-she-left-it (honest and direct).</summary>
        public static class CrashRecovery
        {
            /// <summary>"The app closed itself. It&#39;s running again." — the honest
            /// one-liner. The sanitised error stays in Details.</summary>
            public static Msg Title => new("shell.crashRecovery.title");
            /// <summary>The technical details went through — said once, under
            /// Details, so she knows WHICH is true.</summary>
            public static Msg Sent => new("shell.crashRecovery.sent");
            /// <summary>Nothing went anywhere — the hook is unset.</summary>
            public static Msg NotSent => new("shell.crashRecovery.notSent");
            /// <summary>The one ask every crash has carried.</summary>
            public static Msg Tell => new("shell.crashRecovery.tell");
        }
    }

    public static class Preset
    {
        public static Msg Explore => new("preset.explore");
        public static Msg Produce => new("preset.produce");
        public static Msg Trade => new("preset.trade");
        public static Msg Logistics => new("preset.logistics");
        public static Msg AdminOverview => new("preset.adminOverview");
        public static Msg AdminFeedback => new("preset.adminFeedback");
        public static Msg AdminEconomy => new("preset.adminEconomy");
        public static Msg AdminModeration => new("preset.adminModeration");
        public static Msg AdminOperations => new("preset.adminOperations");
    }

    public static class Layouts
    {
        public static Msg SaveAs => new("layouts.saveAs");
        public static Msg Manage => new("layouts.manage");
        public static Msg Last => new("layouts.last");
        public static Msg Share => new("layouts.share");
        public static Msg Import => new("layouts.import");

        public static Msg SaveTitle => new("layouts.saveTitle");
        public static Msg Name => new("layouts.name");
        /// <summary>
        /// The limit is only shown, never enforced here. NameHint and TooLong each take their own
        /// copy, so both must be given the same number or the hint and the error disagree. For
        /// example, a hint of 40 with an error of 32.
        /// </summary>
        public static Msg NameHint(double limit) => new("layouts.nameHint", [new MsgArg("limit", limit)]);
        public static Msg Camera => new("layouts.camera");
        public static Msg Save => new("layouts.save");
        public static Msg Empty => new("layouts.empty");
        public static Msg TooLong(double limit) => new("layouts.tooLong", [new MsgArg("limit", limit)]);
        public static Msg Taken => new("layouts.taken");

        public static Msg RenameTitle => new("layouts.renameTitle");
        /// <summary>
        /// Rename and RenameAction are two keys, so their texts can differ. Pick by key, not by how
        /// the word reads.
        /// </summary>
        public static Msg Rename => new("layouts.rename");

        public static Msg ManageTitle => new("layouts.manageTitle");
        public static Msg None => new("layouts.none");
        /// <summary>
        /// The layout name is inserted as given, so a long name lengthens this text by the same
        /// amount.
        /// </summary>
        public static Msg Actions(string name) => new("layouts.actions", [new MsgArg("name", name)]);
        public static Msg Open => new("layouts.open");
        public static Msg Overwrite => new("layouts.overwrite");
        public static Msg RenameAction => new("layouts.renameAction");
        public static Msg Duplicate => new("layouts.duplicate");
        public static Msg Delete => new("layouts.delete");
        public static Msg DeleteTitle => new("layouts.deleteTitle");
        public static Msg DeleteMessage(string name) => new("layouts.deleteMessage", [new MsgArg("name", name)]);
        /// <summary>
        /// Builds the copy's name from the original's name. Nothing here checks the result against
        /// Taken or against the length limit, so those rules apply only if the caller runs them on
        /// the produced name.
        /// </summary>
        public static Msg CopyName(string name) => new("layouts.copyName", [new MsgArg("name", name)]);

        /// <summary>
        /// Only Saved echoes a name. Copied, Switched and Restored carry none.
        /// </summary>
        public static Msg Saved(string name) => new("layouts.saved", [new MsgArg("name", name)]);
        public static Msg Copied => new("layouts.copied");
        public static Msg Switched => new("layouts.switched");
        public static Msg Restored => new("layouts.restored");

        public static Msg ImportTitle => new("layouts.importTitle");
        public static Msg ImportField => new("layouts.importField");
        public static Msg ImportHint => new("layouts.importHint");
        public static Msg ImportAction => new("layouts.importAction");
        /// <summary>
        /// One argless key per import failure. The caller decides which cause applies; nothing here
        /// inspects the imported data.
        /// </summary>
        public static Msg NotALayout => new("layouts.notALayout");
        public static Msg TooNew => new("layouts.tooNew");
        public static Msg Damaged => new("layouts.damaged");
        public static Msg TooLarge => new("layouts.tooLarge");
        public static Msg Recovered => new("layouts.recovered");
        public static Msg PanelStateReset => new("layouts.panelStateReset");
    }

    // One listbox — no tones, no tags (dogfood 2026-09-26): people answer to a
    // tag spelled out exactly as a human says it, or not at all. The row's
    // prefix already names its kind (S24); a special row's word IS its tag —
    // five different answers to oneness, over five objects one will ever hold.
    public static class Palette
    {
        public static Msg Title => new("palette.title");

        public static Msg Placeholder => new("palette.placeholder");
        /// <summary>
        /// All four binding labels are strings, so a call that swaps two of them still compiles and
        /// pairs a key with the wrong action. The text refers to the names given to MsgArg, not to
        /// the parameter order. Named arguments at the call site keep the pairing visible.
        /// </summary>
        public static Msg Keys(string enter, string newTab, string newWindow, string close) => new("palette.keys",
            [new MsgArg("enter", enter), new MsgArg("newTab", newTab), new MsgArg("newWindow", newWindow), new MsgArg("close", close)]);

        public static Msg Recent => new("palette.recent");
        public static Msg Common => new("palette.common");

        /// <summary>One entry, line 1 only: the answer, then its context. Line 2
        /// was near-verbatim to whatever she had already; where it was not, line 1 and 2
        /// began with the same words, which is why the palette read as heavier than the
        /// equally structured hover tooltip.</summary>
        public static Msg Spoken(string title, string context) => new("palette.spoken",
            [new MsgArg("title", title), new MsgArg("context", context)]);

        /// <summary>The kind words shown on tabs — built once for drift:
        /// panel was shown by tabs and palette before this.</summary>
        public static class Kind
        {
            /// <summary>
            /// This is Palette.Kind. Stage also has a nested Kind with different keys, so an
            /// unqualified Kind resolves by the enclosing class and the two are not
            /// interchangeable.
            /// </summary>
            public static Msg Panel => new("palette.kind.panel");
            public static Msg Tab => new("palette.kind.tab");
            public static Msg Address => new("palette.kind.address");
            public static Msg Site => new("palette.kind.site");
        }

        public static class Command
        {
            public static Msg NextTab => new("palette.command.nextTab");
            public static Msg PreviousTab => new("palette.command.previousTab");
            public static Msg MoveTabRight => new("palette.command.moveTabRight");
            public static Msg MoveTabLeft => new("palette.command.moveTabLeft");
            public static Msg RecentTab => new("palette.command.recentTab");
            public static Msg ToggleFullscreen => new("palette.command.toggleFullscreen");
            public static Msg TabMenu => new("palette.command.tabMenu");
            public static Msg MoveTabToNewWindow => new("palette.command.moveTabToNewWindow");
            public static Msg FlyToSelection => new("palette.command.flyToSelection");
            public static Msg OpenInNewTab => new("palette.command.openInNewTab");
            public static Msg OpenInNewWindow => new("palette.command.openInNewWindow");
        }

        /// <summary>Why a command is greyed (one cause per condition).</summary>
        public static class Unavailable
        {
            /// <summary>
            /// Each reason is its own argless key. The condition (no tab, one tab, one tab in this
            /// window) is fixed by the member chosen, not passed as a count.
            /// </summary>
            public static Msg NoTab => new("palette.unavailable.noTab");
            public static Msg OneTab => new("palette.unavailable.oneTab");
            public static Msg OneTabInWindow => new("palette.unavailable.oneTabInWindow");
        }

        /// <summary>Address-as-a-result: it types like a URL, so it is
        /// found and opened like one — the stem is what to fix, the portal names her way out.</summary>
        public static class Address
        {
            /// <summary>
            /// The typed text is echoed unchanged. Nothing here trims, shortens or checks it.
            /// </summary>
            public static Msg Invalid(string text) => new("palette.address.invalid", [new MsgArg("text", text)]);
            public static Msg Example => new("palette.address.example");
            /// <summary>She typed an address that parses but names nothing — the address
            /// itself is shown above it, so the word leads.</summary>
            public static Msg Unknown => new("palette.address.unknown");
        }

        /// <summary>Empty state: a MISS names what missed — the made-up
        /// name is not news to her; no portal repeats the empty-state hint. SECO is found as
        /// "SE-CO" from the C→A section; SE-FI the same way from I→A.</summary>
        public static class Empty
        {
            /// <summary>
            /// The query is echoed unchanged, and an empty query still produces a Msg.
            /// </summary>
            public static Msg Title(string query) => new("palette.empty.title", [new MsgArg("query", query)]);
            public static Msg Hint => new("palette.empty.hint");
        }
    }

    public static class Notifications
    {
        /// <summary>
        /// Today and Yesterday carry no date at all. Only Day and Exact take the instant.
        /// </summary>
        public static Msg Today => new("notifications.today");
        /// <summary>Catch-up's threshold is dated death, not 23h59m.</summary>
        public static Msg Yesterday => new("notifications.yesterday");
        /// <summary>
        /// Day and Exact take the same DateTimeOffset. How precisely it is shown follows from which
        /// key the caller picks, not from the value.
        /// </summary>
        public static Msg Day(DateTimeOffset at) => new("notifications.day", [new MsgArg("at", at)]);
        public static Msg Exact(DateTimeOffset at) => new("notifications.exact", [new MsgArg("at", at)]);

        public static Msg All => new("notifications.all");
        public static Msg Filters => new("notifications.filters");

        /// <summary>Mark read / All read was not the game's vocabulary — the
        /// inbox dismisses, it does not vote.</summary>
        public static Msg MarkRead => new("notifications.markRead");
        public static Msg MarkAllRead => new("notifications.markAllRead");
        public static Msg Clear => new("notifications.clear");
        public static Msg ClearHint => new("notifications.clearHint");

        /// <summary>
        /// Counts are typed double throughout this catalog, so an int converts implicitly. Nothing
        /// here rounds, clamps, or rejects zero, negative or fractional values; they reach the text
        /// exactly as passed.
        /// </summary>
        public static Msg Unread(double count) => new("notifications.unread", [new MsgArg("count", count)]);
        public static Msg Repeated(double count) => new("notifications.repeated", [new MsgArg("count", count)]);
        /// <summary>
        /// Carries the toast text and its count in one Msg. Repeated carries only the count, so
        /// moving between the two changes which arguments the caller must supply.
        /// </summary>
        public static Msg ToastRepeated(string text, double count) =>
            new("notifications.toastRepeated", [new MsgArg("text", text), new MsgArg("count", count)]);
        /// <summary>
        /// When is preformatted text here, unlike Day and Exact, which take a DateTimeOffset. A
        /// caller cannot pass an instant directly.
        /// </summary>
        public static Msg Deadline(string when) => new("notifications.deadline", [new MsgArg("when", when)]);

        public static Msg NothingHere => new("notifications.nothingHere");
        public static Msg Resumed => new("notifications.resumed");
        public static Msg ConnectionBack => new("notifications.connectionBack");

        /// <summary>Pause is conditions: filtered view, never toasts
        /// and never auto-marks; ending clears toasts + posts the ONE summary (report mode).
        /// The reason in which-case words — chip, banner, toast share the mapping.</summary>
        public static class Category
        {
            public static Msg Conditions => new("notifications.category.conditions");
            public static Msg Production => new("notifications.category.production");
            public static Msg Ships => new("notifications.category.ships");
            public static Msg Exchange => new("notifications.category.exchange");
            public static Msg Messages => new("notifications.category.messages");
            public static Msg Account => new("notifications.category.account");
            public static Msg Premium => new("notifications.category.premium");
            public static Msg Team => new("notifications.category.team");
            public static Msg Updates => new("notifications.category.updates");
            public static Msg Server => new("notifications.category.server");
        }

        /// <summary>The three idle products, one toned body each — the
        /// SHIPPED forms (2026-09-15).</summary>
        public static class Feedback
        {
            /// <summary>Our own affordance and name — no "your"; the delivery
            /// said it twice.</summary>
            public static Msg Title => new("notifications.feedback.title");
            public static Msg Body => new("notifications.feedback.body");
        }

        /// <summary>Version from the manifest, time from the envelope. "close"
        /// as the dismiss target — restart is the restart banner's one job.</summary>
        public static class Update
        {
            /// <summary>
            /// Inside Notifications, Update names this nested class and hides L.Update. The
            /// banner and indicator messages need a qualified name from anywhere in Notifications.
            /// </summary>
            public static Msg Title(string version) => new("notifications.update.title", [new MsgArg("version", version)]);
            /// <summary>
            /// The time travels as a DateTimeOffset, so its offset reaches the renderer; nothing
            /// here formats it.
            /// </summary>
            public static Msg Body(DateTimeOffset at) => new("notifications.update.body", [new MsgArg("at", at)]);
        }

        public static class Paused
        {
            /// <summary>Server words reach the player verbatim, and no
            /// reason was not knowable until now. An unknown category says so rather
            /// than silently reading as something else.</summary>
            public static Msg Maintenance => new("notifications.paused.maintenance");
            public static Msg Outage => new("notifications.paused.outage");
            public static Msg Other => new("notifications.paused.other");

            /// <summary>The summary of what waited — hopes, never promises.</summary>
            public static Msg Body => new("notifications.paused.body");
        }

        public static class ConnectionLost
        {
            public static Msg Title => new("notifications.connectionLost.title");
            public static Msg Body => new("notifications.connectionLost.body");
        }

        public static class Announcement
        {
            public static Msg Title => new("notifications.announcement.title");
            /// <summary>
            /// The announcement text is inserted as given; nothing here shortens or checks it.
            /// </summary>
            public static Msg Body(string text) => new("notifications.announcement.body", [new MsgArg("text", text)]);
        }
        public static Msg Open => new("notifications.open");
        /// <summary>Title attention while the bell is still unread — says what
        /// is there, so a glance at the tab tells her whether to come back.</summary>
        public static Msg Bell(double count) => new("notifications.bell", [new MsgArg("count", count)]);
    }

    // Two words only — open the TERM sheet (dogfood 2026-09-26): Label and Group were
    // first-response vocabulary, and "Copy link" listed a URL under
    // "Open" where she never sees it. The mechanism is what it does: LINK.
    public static class Link
    {
        /// <summary>Plural — this window only (dogfood 2026-10-21, continuing the
        /// stage-as-surface line): WHAT it shows is the window's, and the one above
        /// follows WHERE she is looking right now. Tab colour still is not here —
        /// navigating elsewhere does not stop that panel mattering.</summary>
        public static Msg Group => new("link.group");
        /// <summary>Singular — one stage, which can hold two links at once.
        /// Same mechanics; the words follow the seam.</summary>
        public static Msg StageGroup => new("link.stageGroup");
        /// <summary>
        /// Letter is a string, not a char, so nothing here limits it to one character or rejects an
        /// empty one.
        /// </summary>
        public static Msg Letter(string letter) => new("link.letter", [new MsgArg("letter", letter)]);
        /// <summary>
        /// None, HintNone and StageHintNone are the argless forms of Letter, Hint and StageHint.
        /// They cover the case with no link letter, so no empty letter has to be passed.
        /// </summary>
        public static Msg None => new("link.none");
        public static Msg Hint(string letter) => new("link.hint", [new MsgArg("letter", letter)]);
        public static Msg HintNone => new("link.hintNone");
        public static Msg StageHint(string letter) => new("link.stageHint", [new MsgArg("letter", letter)]);
        public static Msg StageHintNone => new("link.stageHintNone");
        /// <summary>Food request not played yet: passive barter is the
        /// late track, so the row stays dead with its why rather than grey silence.</summary>
        public static Msg NotApplicable(string what) => new("link.notApplicable", [new MsgArg("what", what)]);

        /// <summary>The copy-link codes: visibly opaque, never guessable.</summary>
        public static class Entity
        {
            /// <summary>
            /// Every entity kind uses the one "code" argument, and the kind lives only in the key.
            /// Nothing here checks that a code belongs to the kind it is passed to.
            /// </summary>
            public static Msg Star(string code) => new("link.entity.star", [new MsgArg("code", code)]);
            public static Msg Body(string code) => new("link.entity.body", [new MsgArg("code", code)]);
            public static Msg Station(string code) => new("link.entity.station", [new MsgArg("code", code)]);
            public static Msg Base(string code) => new("link.entity.base", [new MsgArg("code", code)]);
            public static Msg Ship(string code) => new("link.entity.ship", [new MsgArg("code", code)]);
            public static Msg Route(string code) => new("link.entity.route", [new MsgArg("code", code)]);
            public static Msg Battle(string code) => new("link.entity.battle", [new MsgArg("code", code)]);
            public static Msg Exchange(string code) => new("link.entity.exchange", [new MsgArg("code", code)]);
        }
    }

    /// <summary>
    /// Inside L, an unqualified Object means this class, not System.Object. The lowercase
    /// object keyword still means System.Object, so code written here should use the keyword for
    /// the base type.
    /// </summary>
    public static class Object
    {
        /// <summary>Inspect is the PRIMARY verb; show on stage is the
        /// secondary, worded well: it is about orienting, not looking.</summary>
        public static Msg Inspect => new("object.inspect");
        public static Msg OpenNewTab => new("object.openNewTab");
        public static Msg OpenNewWindow => new("object.openNewWindow");
        public static Msg ShowOnStage => new("object.showOnStage");
        public static Msg AddToSelection => new("object.addToSelection");
        public static Msg RemoveFromSelection => new("object.removeFromSelection");
    }

    public static partial class Panels
    {
        /// <summary>The dot's hover verbs; one low-key paragraph each,
        /// consumed by the shell's topic popups.</summary>
        public static Msg About => new("panels.about");

        /// <summary>
        /// Every panel class has Title and About. Empty-state keys exist only for Attention and
        /// Notifications, so other panels have no empty wording here.
        /// </summary>
        public static class Attention
        {
            public static Msg Title => new("panels.attention.title");
            public static Msg About => new("panels.attention.about");
            public static Msg EmptyTitle => new("panels.attention.emptyTitle");
            public static Msg EmptyBody => new("panels.attention.emptyBody");
            public static Msg EmptyAction => new("panels.attention.emptyAction");
        }
        public static class StageList
        {
            public static Msg Title => new("panels.stageList.title");
            public static Msg About => new("panels.stageList.about");
            /// <summary>
            /// Takes a double like the other counts, with the same absence of rounding or range
            /// checks.
            /// </summary>
            public static Msg Count(double count) => new("panels.stageList.count", [new MsgArg("count", count)]);
            public static Msg Hint => new("panels.stageList.hint");
        }
        /// <summary>
        /// Inside Panels, this Notifications hides L.Notifications. An unqualified
        /// Notifications written anywhere in Panels means this class, so reaching the notification
        /// messages needs the full name.
        /// </summary>
        public static class Notifications
        {
            public static Msg Title => new("panels.notifications.title");
            public static Msg About => new("panels.notifications.about");
            public static Msg EmptyTitle => new("panels.notifications.emptyTitle");
            public static Msg EmptyBody => new("panels.notifications.emptyBody");
        }
        public static partial class Shortcuts
        {
            public static Msg Title => new("panels.shortcuts.title");
            public static Msg About => new("panels.shortcuts.about");

            /// <summary>Section headers — structure for glancing, not prose.</summary>
            public static Msg Stage => new("panels.shortcuts.stage");
            /// <summary>
            /// Inside Shortcuts, Panels names this property and hides the enclosing Panels class.
            /// From here that class is reachable only as L.Panels, so code added to this
            /// class that means the class must qualify it.
            /// </summary>
            public static Msg Panels => new("panels.shortcuts.panels");

            /// <summary>Camera — the wheel is the one zoom; "Pan and
            /// zoom" was the table's vocabulary, not hers.</summary>
            public static Msg Orbit => new("panels.shortcuts.orbit");
            public static Msg Pan => new("panels.shortcuts.pan");
            public static Msg Zoom => new("panels.shortcuts.zoom");

            /// <summary>Selection — clicking is not yet common knowledge.</summary>
            public static Msg Select => new("panels.shortcuts.select");
            public static Msg ToggleSelection => new("panels.shortcuts.toggleSelection");

            /// <summary>Actions — what acting on a selection looks like as words.</summary>
            public static Msg ObjectMenu => new("panels.shortcuts.objectMenu");
            public static Msg OpenNew => new("panels.shortcuts.openNew");
            public static Msg Fly => new("panels.shortcuts.fly");
            public static Msg Overview => new("panels.shortcuts.overview");
            public static Msg Frame => new("panels.shortcuts.frame");

            /// <summary>Scale — the Tab chord stepping the hierarchy.</summary>
            public static Msg LevelUp => new("panels.shortcuts.levelUp");

            /// <summary>Panels — previous moved to Navigation next to
            /// back/forward (one spatial gesture: orbit zooms in, wide intent zooms
            /// out).</summary>
            public static Msg Back => new("panels.shortcuts.back");
            public static Msg Forward => new("panels.shortcuts.forward");
            public static Msg Collapse => new("panels.shortcuts.collapse");
            public static Msg Close => new("panels.shortcuts.close");
            public static Msg Reopen => new("panels.shortcuts.reopen");
            public static Msg Next => new("panels.shortcuts.next");
            public static Msg Maximize => new("panels.shortcuts.maximize");
            public static Msg Escape => new("panels.shortcuts.escape");
            public static Msg Regions => new("panels.shortcuts.regions");

            /// <summary>Action verbs for the command reference —
            /// the app's own "navigate" was used before its page existed, so reference.md
            /// shipped words the app crate never defined.</summary>
            public static Msg Drag => new("panels.shortcuts.drag");
            public static Msg Arrows => new("panels.shortcuts.arrows");
            public static Msg ShiftDrag => new("panels.shortcuts.shiftDrag");
            public static Msg RightDrag => new("panels.shortcuts.rightDrag");
            public static Msg Wheel => new("panels.shortcuts.wheel");

            /// <summary>Mouse forms follow the cross-platform line — honest names on both
            /// operating systems, the user page out of script.</summary>
            public static Msg Click => new("panels.shortcuts.click");
            /// <summary>
            /// CtrlClick and CmdClick are separate keys. Showing the right one for the platform is
            /// left to the caller.
            /// </summary>
            public static Msg CtrlClick => new("panels.shortcuts.ctrlClick");
            public static Msg CmdClick => new("panels.shortcuts.cmdClick");
            public static Msg RightClick => new("panels.shortcuts.rightClick");
            public static Msg DoubleClick => new("panels.shortcuts.doubleClick");
        }
    }

    public static class Stage
    {
        // One word each (dogfood 2026-09-26): the "Fit" label read as the far end of
        // a gag ("Far, fit, fair, father"). Overview and Frame are the stage's own
        // nouns; the icons carry the mechanics.
        public static Msg Galaxy => new("stage.galaxy");
        public static Msg Overview => new("stage.overview");
        public static Msg Frame => new("stage.frame");
        public static Msg ClearSelection => new("stage.clearSelection");

        /// <summary>Wheel zoom — the buttons step the same continuous travel;
        /// they walk the stages instead.</summary>
        public static Msg ZoomIn => new("stage.zoomIn");
        public static Msg ZoomOut => new("stage.zoomOut");

        /// <summary>Default hint — shortcuts are the Settings panel's table,
        /// so this teaches gestures only: zoom is the dragged rail's hover, what names
        /// an object is the name popup's own ("Ctrl-click adds" doubled both).</summary>
        public static Msg Hint => new("stage.hint");

        /// <summary>Focus hint: what carries her 3D while a tab has focus,
        /// spelled with the bindings as she has them (ⵔ = the platform's primary key).</summary>
        public static Msg FocusKeys(string orbit, string pan, string zoomIn, string zoomOut,
            string frame, string regions) => new("stage.focusKeys",
            [new MsgArg("orbit", orbit), new MsgArg("pan", pan), new MsgArg("zoomIn", zoomIn),
            new MsgArg("zoomOut", zoomOut), new MsgArg("frame", frame), new MsgArg("regions", regions)]);

        /// <summary>Prototype kind words shown on hover — designer diction,
        /// never the catalog's prefix codes.</summary>
        public static class Kind
        {
            /// <summary>
            /// A separate class from Palette.Kind despite the shared name. The keys are under
            /// stage.kind, so the same word can be worded differently in the two places.
            /// </summary>
            public static Msg Star => new("stage.kind.star");
            public static Msg Rocky => new("stage.kind.rocky");
            public static Msg Terran => new("stage.kind.terran");
            public static Msg Desert => new("stage.kind.desert");
            public static Msg Ice => new("stage.kind.ice");
            public static Msg GasGiant => new("stage.kind.gasGiant");
            public static Msg IceGiant => new("stage.kind.iceGiant");
            public static Msg Moon => new("stage.kind.moon");
        }

        /// <summary>The topmost level's legend, one toned paragraph per pixel: the
        /// "load new" / "load copy" columns of the card (§"Stage level B"). No key
        /// prompts here — the general stage hint below carries those. Also the one
        /// level saying "top-down" rather than "overview".</summary>
        public static class GalaxyLevel
        {
            /// <summary>
            /// Legend is nested inside GalaxyLevel, so its keys carry the galaxyLevel segment.
            /// TopDown and Core are the level's own words, separate from the legend.
            /// </summary>
            public static Msg TopDown => new("stage.galaxyLevel.topDown");
            public static Msg Core => new("stage.galaxyLevel.core");
        public static class Legend
        {
            public static Msg StarField => new("stage.galaxyLevel.legend.starField");
            public static Msg SectorCloud => new("stage.galaxyLevel.legend.sectorCloud");
            public static Msg Impostor => new("stage.galaxyLevel.legend.impostor");
            public static Msg JumpLink => new("stage.galaxyLevel.legend.jumpLink");
            public static Msg Stalk => new("stage.galaxyLevel.legend.stalk");
            public static Msg CoreHalo => new("stage.galaxyLevel.legend.coreHalo");
        }
        }
    }

    public static class Floating
    {
        public static Msg Minimize => new("floating.minimize");
        public static Msg Show => new("floating.show");
        public static Msg Dock => new("floating.dock");
        public static Msg Move => new("floating.move");
        public static Msg Resize => new("floating.resize");
    }

    public static class Window
    {
        public static Msg Menu => new("window.menu");
        public static Msg ReturnToMain => new("window.returnToMain");
        public static Msg KeepInFront => new("window.keepInFront");
        /// <summary>
        /// Inside Window, Stage names this property and hides the L.Stage class. Code added
        /// here that wants the stage messages must write L.Stage, or it binds to this Msg
        /// instead.
        /// </summary>
        public static Msg Stage => new("window.stage");

        /// <summary>Row names and group hint — what inspecting in this window does.</summary>
        public static Msg InspectIn => new("window.inspectIn");
        public static Msg InspectHere => new("window.inspectHere");

        public static Msg StageFull => new("window.stageFull");
        public static Msg StageEconomy => new("window.stageEconomy");
        public static Msg StageOff => new("window.stageOff");
        public static Msg Close => new("window.close");
        public static Msg NewStageWindow => new("window.newStageWindow");
        public static Msg StageOnly => new("window.stageOnly");

        /// <summary>
        /// Title and count travel together. The count is a double, and a count of zero is not
        /// treated specially here.
        /// </summary>
        public static Msg Closed(string title, double count) =>
            new("window.closed", [new MsgArg("title", title), new MsgArg("count", count)]);
    }

    /// <summary>
    /// Consumed by tab-host components; routing, animation and
    /// navigation surfaces are separate panels under it.
    /// </summary>
    public static class Tab
    {
        /// <summary>Labels/tooltips: confirming this tab's direct close / a fixed-tab +
        /// preview). Wording was dogfood-polished 2026-08-26 on advice from
        /// the two strongest models: what a tab is is already there (two of
        /// them named in the menu itself), so the words say what to DO —
        /// tied rather than made stale, own affordance, about
        /// her, names her file, pick it back up, and
        /// impossible is rephrased operationally.</summary>
        public static Msg Close => new("tab.close");
        public static Msg CloseOthers => new("tab.closeOthers");
        public static Msg CloseRight => new("tab.closeRight");
        public static Msg CloseAll => new("tab.closeAll");
        public static Msg Pin => new("tab.pin");

        public static Msg Unpin => new("tab.unpin");
        public static Msg UnpinToClose => new("tab.unpinToClose");

        public static class Unsent
        {
            public static Msg Title => new("tab.unsent.title");
            /// <summary>Args: title.</summary>
            public static Msg Body(string title) => new("tab.unsent.body", [new MsgArg("title", title)]);
            public static Msg Keep => new("tab.unsent.keep");
            public static Msg Discard => new("tab.unsent.discard");
        }
        /// <summary>
        /// Tab.Keep and Tab.Unsent.Keep are different keys, so changing one leaves the other's text
        /// as it was.
        /// </summary>
        public static Msg Keep => new("tab.keep");
        public static Msg PreviewHint => new("tab.previewHint");
        public static Msg Float => new("tab.float");
        public static Msg MoveTo => new("tab.moveTo");
        /// <summary>Hides the OTHER tabs in this panel group without touching them — one switch,
        /// not many, and nothing is closed — alongside the zone maximiser. Restore sits
        /// where its toggle stands.</summary>
        public static Msg Maximize => new("tab.maximize");
        public static Msg Restore => new("tab.restore");
        /// <summary>List-all affordance at the window edge — every tab,
        /// not just the pinned; the strip stays "most recent".</summary>
        public static Msg AllTabs => new("tab.allTabs");
        /// <summary>Scroll affordances at the strip's overflow edges —
        /// ONLY when the strip actually overflows; tooltips only.</summary>
        public static Msg ScrollLeft => new("tab.scrollLeft");
        public static Msg ScrollRight => new("tab.scrollRight");
        public static Msg More => new("tab.more");

        /// <summary>Tearoff title rail — full in a maximised window, icon-only here, still
        /// hoverable and spoken by label.</summary>
        public static Msg MoveToNewWindow => new("tab.moveToNewWindow");
        /// <summary>All tabs of the kind, pinned or not.</summary>
        public static Msg CloseOfType => new("tab.closeOfType");
        /// <summary>
        /// IntoGroup and IntoWindow take one title each. Whether the target is a group or a window
        /// lives only in the key.
        /// </summary>
        public static Msg IntoGroup(string title) => new("tab.intoGroup", [new MsgArg("title", title)]);
        public static Msg IntoWindow(string title) => new("tab.intoWindow", [new MsgArg("title", title)]);
        public static Msg MainWindow => new("tab.mainWindow");
        public static Msg NewWindow => new("tab.newWindow");
        public static Msg Split => new("tab.split");
        public static Msg SplitRight => new("tab.splitRight");
        public static Msg SplitDown => new("tab.splitDown");

        /// <summary>Universal link — same address as the palette entry.</summary>
        public static Msg CopyLink => new("tab.copyLink");
        public static Msg LinkCopied => new("tab.linkCopied");
        public static Msg SearchTabs => new("tab.searchTabs");
        public static Msg NoTabsFound => new("tab.noTabsFound");
        /// <summary>Recents group in the all-tabs popover and palette.</summary>
        public static Msg Recent => new("tab.recent");
        public static Msg UnsentHint => new("tab.unsentHint");
    }

    public static class Zone
    {
        public static Msg Left => new("zone.left");
        public static Msg Right => new("zone.right");
        public static Msg Top => new("zone.top");
        public static Msg Bottom => new("zone.bottom");

        /// <summary>Each pin group's own row button: one click,
        /// in place — no scroll up to the brand button. Promoted from the rail's
        /// "Collapse zone".</summary>
        public static Msg Collapse => new("zone.collapse");
        public static Msg KeepOpen => new("zone.keepOpen");

        /// <summary>Folded tabs read the same everywhere: the handle,
        /// the popover group, the window summary, the close message.</summary>
        public static Msg Handle(double count) => new("zone.handle", [new MsgArg("count", count)]);
        public static Msg Resize => new("zone.resize");
    }
}
