#pragma warning disable CA1310, CA1863
using AlteTor.Localization.Msgs;

namespace AlteTor.Localization;

public static partial class Messages2
{
    public static class Company
    {
        public static global::AlteTor.Localization.Msgs.Msg Title => new("company.title");

        public static global::AlteTor.Localization.Msgs.Msg About => new("company.about");

        public static global::AlteTor.Localization.Msgs.Msg Loading => new("company.loading");

        public static global::AlteTor.Localization.Msgs.Msg Failed => new("company.failed");

        public static global::AlteTor.Localization.Msgs.Msg Retry => new("company.retry");

        /// <summary>
        /// The instant goes in as the DateTimeOffset itself, not as formatted text.
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg Since(global::System.DateTimeOffset at) => new("company.since", new SingleArgs<MsgArg>(new MsgArg("at", at)));

        public static global::AlteTor.Localization.Msgs.Msg Ceo(string name) => new("company.ceo", new SingleArgs<MsgArg>(new MsgArg("name", name)));

        /// <summary>
        /// BranchPending takes no value. Branch carries the branch as a string under "branch".
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg BranchPending => new("company.branchPending");

        public static global::AlteTor.Localization.Msgs.Msg Branch(string branch) => new("company.branch", new SingleArgs<MsgArg>(new MsgArg("branch", branch)));

        public static class None
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("company.none.title");

            public static global::AlteTor.Localization.Msgs.Msg Body => new("company.none.body");

            public static global::AlteTor.Localization.Msgs.Msg Found => new("company.none.found");
        }

        /// <summary>
        /// Each form field has a label key and a matching Hint key: Name/NameHint,
        /// Ticker/TickerHint and CeoName/CeoNameHint.
        /// </summary>
        public static class New
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("company.new.title");

            public static global::AlteTor.Localization.Msgs.Msg About => new("company.new.about");

            public static global::AlteTor.Localization.Msgs.Msg Intro => new("company.new.intro");

            public static global::AlteTor.Localization.Msgs.Msg Name => new("company.new.name");

            public static global::AlteTor.Localization.Msgs.Msg Ticker => new("company.new.ticker");

            public static global::AlteTor.Localization.Msgs.Msg CeoName => new("company.new.ceoName");

            public static global::AlteTor.Localization.Msgs.Msg NameHint => new("company.new.nameHint");

            public static global::AlteTor.Localization.Msgs.Msg TickerHint => new("company.new.tickerHint");

            public static global::AlteTor.Localization.Msgs.Msg CeoNameHint => new("company.new.ceoNameHint");

            public static global::AlteTor.Localization.Msgs.Msg Checking => new("company.new.checking");

            public static global::AlteTor.Localization.Msgs.Msg NameAvailable => new("company.new.nameAvailable");

            public static global::AlteTor.Localization.Msgs.Msg TickerAvailable => new("company.new.tickerAvailable");

            public static global::AlteTor.Localization.Msgs.Msg NameTaken => new("company.new.nameTaken");

            public static global::AlteTor.Localization.Msgs.Msg TickerTaken => new("company.new.tickerTaken");

            /// <summary>
            /// The Reserved variants carry a time in "at". The Taken and Available variants carry
            /// nothing.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg NameReserved(global::System.DateTimeOffset at) => new("company.new.nameReserved", new SingleArgs<MsgArg>(new MsgArg("at", at)));

            public static global::AlteTor.Localization.Msgs.Msg TickerReserved(global::System.DateTimeOffset at) => new("company.new.tickerReserved", new SingleArgs<MsgArg>(new MsgArg("at", at)));

            public static global::AlteTor.Localization.Msgs.Msg Unchecked => new("company.new.unchecked");

            public static global::AlteTor.Localization.Msgs.Msg Rules => new("company.new.rules");

            public static global::AlteTor.Localization.Msgs.Msg RulesHide => new("company.new.rulesHide");

            public static global::AlteTor.Localization.Msgs.Msg RulesText => new("company.new.rulesText");

            public static global::AlteTor.Localization.Msgs.Msg Submit => new("company.new.submit");

            public static global::AlteTor.Localization.Msgs.Msg Sending => new("company.new.sending");

            public static global::AlteTor.Localization.Msgs.Msg Paused => new("company.new.paused");
        }

        /// <summary>
        /// Issues entries only produce text, and nothing here enforces a rule. Name and ticker have
        /// separate keys, such as Length and TickerLength or Characters and TickerCharacters, so
        /// their texts can differ.
        /// </summary>
        public static class Issues
        {
            /// <summary>
            /// The bounds are shown as given, e.g. Length(3, 32) fills min = 3 and max = 32. The
            /// caller keeps min no greater than max, and integer limits widen to double without
            /// loss.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Length(double min, double max) => new("company.issues.length", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("min", min), new MsgArg("max", max) }));

            public static global::AlteTor.Localization.Msgs.Msg TickerLength(double min, double max) => new("company.issues.tickerLength", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("min", min), new MsgArg("max", max) }));

            public static global::AlteTor.Localization.Msgs.Msg Characters => new("company.issues.characters");

            public static global::AlteTor.Localization.Msgs.Msg TickerCharacters => new("company.issues.tickerCharacters");

            public static global::AlteTor.Localization.Msgs.Msg NoLetter => new("company.issues.noLetter");

            public static global::AlteTor.Localization.Msgs.Msg Edges => new("company.issues.edges");

            public static global::AlteTor.Localization.Msgs.Msg ReservedWord => new("company.issues.reservedWord");

            public static global::AlteTor.Localization.Msgs.Msg Offensive => new("company.issues.offensive");
        }
    }
}
