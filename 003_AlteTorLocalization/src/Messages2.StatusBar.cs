#pragma warning disable CA1310, CA1863
using AlteTor.Localization.Msgs;

namespace AlteTor.Localization;

public static partial class Messages2
{
    /// <summary>
    /// Times arrive as DateTimeOffset values. The hint variants also take utc as a string the
    /// caller has already formatted, and that string should describe the same instant as at.
    /// </summary>
    public static class StatusBar
    {
        public static global::AlteTor.Localization.Msgs.Msg Universe(global::System.DateTimeOffset at) => new("statusBar.universe", new SingleArgs<MsgArg>(new MsgArg("at", at)));

        /// <summary>
        /// reason is a plain string, not a Msg. A PauseReason entry has to be rendered to text
        /// before it can be passed here.
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg UniversePaused(string reason) => new("statusBar.universePaused", new SingleArgs<MsgArg>(new MsgArg("reason", reason)));

        public static global::AlteTor.Localization.Msgs.Msg UniverseUnknown => new("statusBar.universeUnknown");

        public static global::AlteTor.Localization.Msgs.Msg UniverseHint(global::System.DateTimeOffset at, string utc) => new("statusBar.universeHint", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("at", at), new MsgArg("utc", utc) }));

        /// <summary>
        /// The array holds at, utc and reason in parameter order. Each is tagged with its name, and
        /// the names must match the placeholders in the text.
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg UniversePausedHint(global::System.DateTimeOffset at, string utc, string reason) => new("statusBar.universePausedHint", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("at", at), new MsgArg("utc", utc), new MsgArg("reason", reason) }));

        public static global::AlteTor.Localization.Msgs.Msg UniverseUnknownHint => new("statusBar.universeUnknownHint");

        public static global::AlteTor.Localization.Msgs.Msg Real(global::System.DateTimeOffset at) => new("statusBar.real", new SingleArgs<MsgArg>(new MsgArg("at", at)));

        public static global::AlteTor.Localization.Msgs.Msg RealHint(string zone, string utc) => new("statusBar.realHint", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("zone", zone), new MsgArg("utc", utc) }));

        public static global::AlteTor.Localization.Msgs.Msg Utc(global::System.DateTimeOffset at) => new("statusBar.utc", new SingleArgs<MsgArg>(new MsgArg("at", at)));

        /// <summary>
        /// seconds is a double, so a fractional countdown such as 2.5 passes through unrounded.
        /// Nothing here clamps a negative value.
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg RetryIn(double seconds) => new("statusBar.retryIn", new SingleArgs<MsgArg>(new MsgArg("seconds", seconds)));

        public static global::AlteTor.Localization.Msgs.Msg RetryNow => new("statusBar.retryNow");

        public static global::AlteTor.Localization.Msgs.Msg UpdateHint => new("statusBar.updateHint");

        public static global::AlteTor.Localization.Msgs.Msg Feedback => new("statusBar.feedback");

        public static global::AlteTor.Localization.Msgs.Msg FeedbackHint => new("statusBar.feedbackHint");

        public static global::AlteTor.Localization.Msgs.Msg CompanyHint(string name, string ticker) => new("statusBar.companyHint", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("name", name), new MsgArg("ticker", ticker) }));

        public static global::AlteTor.Localization.Msgs.Msg FoundCompany => new("statusBar.foundCompany");

        public static global::AlteTor.Localization.Msgs.Msg FoundCompanyHint => new("statusBar.foundCompanyHint");

        public static class PauseReason
        {
            public static global::AlteTor.Localization.Msgs.Msg Maintenance => new("statusBar.pauseReason.maintenance");

            public static global::AlteTor.Localization.Msgs.Msg Outage => new("statusBar.pauseReason.outage");

            public static global::AlteTor.Localization.Msgs.Msg Other => new("statusBar.pauseReason.other");
        }
    }
}
