/*
 * Lists the company screens' texts as Msg accessors: the company panel, the no-company state, the
 * founding form with its availability checks, and the name and ticker validation issues.
 * Properties return a fresh Msg with only a "company." key. Methods add their inputs as named
 * MsgArg values in parameter order. No state is shared, so calls can come in any order.
 */
#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static class Company
    {
        public static Msg Title => new("company.title");

        public static Msg About => new("company.about");

        public static Msg Loading => new("company.loading");

        public static Msg Failed => new("company.failed");

        public static Msg Retry => new("company.retry");

        /// <summary>
        /// The DateTimeOffset goes in unformatted under "at". Ceo likewise passes its name string
        /// through under "name".
        /// </summary>
        public static Msg Since(global::System.DateTimeOffset at) => new("company.since", [new MsgArg("at", at)]);

        public static Msg Ceo(string name) => new("company.ceo", [new MsgArg("name", name)]);

        /// <summary>
        /// BranchPending and Branch are separate keys. Picking between them is the caller's job,
        /// since Branch accepts any string, empty included.
        /// </summary>
        public static Msg BranchPending => new("company.branchPending");

        public static Msg Branch(string branch) => new("company.branch", [new MsgArg("branch", branch)]);

        public static class None
        {
            public static Msg Title => new("company.none.title");

            public static Msg Body => new("company.none.body");

            public static Msg Found => new("company.none.found");
        }

        public static class New
        {
            public static Msg Title => new("company.new.title");

            public static Msg About => new("company.new.about");

            public static Msg Intro => new("company.new.intro");

            public static Msg Name => new("company.new.name");

            public static Msg Ticker => new("company.new.ticker");

            public static Msg CeoName => new("company.new.ceoName");

            public static Msg NameHint => new("company.new.nameHint");

            public static Msg TickerHint => new("company.new.tickerHint");

            public static Msg CeoNameHint => new("company.new.ceoNameHint");

            public static Msg Checking => new("company.new.checking");

            /// <summary>
            /// Availability has separate keys for each field and each state (available, taken,
            /// reserved with a time). This lets name and ticker show different results at once.
            /// </summary>
            public static Msg NameAvailable => new("company.new.nameAvailable");

            public static Msg TickerAvailable => new("company.new.tickerAvailable");

            public static Msg NameTaken => new("company.new.nameTaken");

            public static Msg TickerTaken => new("company.new.tickerTaken");

            /// <summary>
            /// The reservation moment travels as a DateTimeOffset under "at"; the name and ticker
            /// variants differ only in key.
            /// </summary>
            public static Msg NameReserved(global::System.DateTimeOffset at) => new("company.new.nameReserved", [new MsgArg("at", at)]);

            public static Msg TickerReserved(global::System.DateTimeOffset at) => new("company.new.tickerReserved", [new MsgArg("at", at)]);

            public static Msg Unchecked => new("company.new.unchecked");

            public static Msg Rules => new("company.new.rules");

            public static Msg RulesHide => new("company.new.rulesHide");

            public static Msg RulesText => new("company.new.rulesText");

            public static Msg Submit => new("company.new.submit");

            public static Msg Sending => new("company.new.sending");

            public static Msg Paused => new("company.new.paused");
        }

        public static class Issues
        {
            /// <summary>
            /// min and max are doubles stored under those names, so Length(3, 24) holds 3.0 and
            /// 24.0. TickerLength carries the same pair under its own key.
            /// </summary>
            public static Msg Length(double min, double max) => new("company.issues.length", [new MsgArg("min", min), new MsgArg("max", max)]);

            public static Msg TickerLength(double min, double max) => new("company.issues.tickerLength", [new MsgArg("min", min), new MsgArg("max", max)]);

            public static Msg Characters => new("company.issues.characters");

            public static Msg TickerCharacters => new("company.issues.tickerCharacters");

            public static Msg NoLetter => new("company.issues.noLetter");

            public static Msg Edges => new("company.issues.edges");

            public static Msg ReservedWord => new("company.issues.reservedWord");

            public static Msg Offensive => new("company.issues.offensive");
        }
    }
}
