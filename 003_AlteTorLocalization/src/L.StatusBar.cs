/*
 * Supplies the status bar's texts: universe time in running, paused and unknown forms with hints,
 * real and UTC clocks, a retry countdown, update, feedback and company entries, and pause reasons.
 * Methods pass their inputs as named MsgArg values in parameter order, while properties carry only
 * a key.
 */
#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static class StatusBar
    {
        public static Msg Universe(global::System.DateTimeOffset at) => new("statusBar.universe", [new MsgArg("at", at)]);

        public static Msg UniversePaused(string reason) => new("statusBar.universePaused", [new MsgArg("reason", reason)]);

        public static Msg UniverseUnknown => new("statusBar.universeUnknown");

        /// <summary>
        /// The same moment can travel twice, first as the at DateTimeOffset and then as a
        /// caller-made utc string. UniversePausedHint appends reason as a third entry.
        /// </summary>
        public static Msg UniverseHint(global::System.DateTimeOffset at, string utc) => new("statusBar.universeHint", [new MsgArg("at", at), new MsgArg("utc", utc)]);

        public static Msg UniversePausedHint(global::System.DateTimeOffset at, string utc, string reason) => new("statusBar.universePausedHint", [new MsgArg("at", at), new MsgArg("utc", utc), new MsgArg("reason", reason)]);

        public static Msg UniverseUnknownHint => new("statusBar.universeUnknownHint");

        public static Msg Real(global::System.DateTimeOffset at) => new("statusBar.real", [new MsgArg("at", at)]);

        public static Msg RealHint(string zone, string utc) => new("statusBar.realHint", [new MsgArg("zone", zone), new MsgArg("utc", utc)]);

        public static Msg Utc(global::System.DateTimeOffset at) => new("statusBar.utc", [new MsgArg("at", at)]);

        /// <summary>
        /// seconds is a double, so RetryIn(5) stores 5.0. RetryNow is the separate key with no
        /// argument.
        /// </summary>
        public static Msg RetryIn(double seconds) => new("statusBar.retryIn", [new MsgArg("seconds", seconds)]);

        public static Msg RetryNow => new("statusBar.retryNow");

        public static Msg UpdateHint => new("statusBar.updateHint");

        public static Msg Feedback => new("statusBar.feedback");

        public static Msg FeedbackHint => new("statusBar.feedbackHint");

        public static Msg CompanyHint(string name, string ticker) => new("statusBar.companyHint", [new MsgArg("name", name), new MsgArg("ticker", ticker)]);

        public static Msg FoundCompany => new("statusBar.foundCompany");

        public static Msg FoundCompanyHint => new("statusBar.foundCompanyHint");

        /// <summary>
        /// UniversePaused takes reason as a string, not a Msg, so no code in this file links these
        /// keys to it.
        /// </summary>
        public static class PauseReason
        {
            public static Msg Maintenance => new("statusBar.pauseReason.maintenance");

            public static Msg Outage => new("statusBar.pauseReason.outage");

            public static Msg Other => new("statusBar.pauseReason.other");
        }
    }
}
