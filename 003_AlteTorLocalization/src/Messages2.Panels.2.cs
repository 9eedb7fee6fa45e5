#pragma warning disable CA1310, CA1863
using AlteTor.Localization.Msgs;

namespace AlteTor.Localization;

public static partial class Messages2
{
    public static partial class Panels
    {
        public static partial class Body
        {
            /// <summary>
            /// Keys follow the class path in lower camel case without the Messages2 prefix, so
            /// Panels.Body.Radius reads "panels.body.radius". Renaming the member leaves the key
            /// unchanged. Editing the string changes which text is looked up. Each read builds a
            /// new Msg, because the property is expression-bodied.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Radius => new("panels.body.radius");

            public static global::AlteTor.Localization.Msgs.Msg Orbit => new("panels.body.orbit");

            public static global::AlteTor.Localization.Msgs.Msg Year => new("panels.body.year");

            public static global::AlteTor.Localization.Msgs.Msg Day => new("panels.body.day");

            public static global::AlteTor.Localization.Msgs.Msg Orbits => new("panels.body.orbits");

            public static global::AlteTor.Localization.Msgs.Msg Pending => new("panels.body.pending");

            public static global::AlteTor.Localization.Msgs.Msg Fly => new("panels.body.fly");

            /// <summary>
            /// The string "code" has to match the placeholder name used in the text for this key.
            /// Renaming the C# parameter changes nothing, but editing that string does.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Title(string code) => new("panels.body.title", new SingleArgs<MsgArg>(new MsgArg("code", code)));
        }

        /// <summary>
        /// Naming this class System hides the System namespace everywhere inside Panels. That is
        /// why DateTimeOffset further down is written as global::System.DateTimeOffset.
        /// </summary>
        public static class System
        {
            public static global::AlteTor.Localization.Msgs.Msg Title(string code) => new("panels.system.title", new SingleArgs<MsgArg>(new MsgArg("code", code)));

            public static global::AlteTor.Localization.Msgs.Msg About => new("panels.system.about");

            public static global::AlteTor.Localization.Msgs.Msg Star => new("panels.system.star");

            public static global::AlteTor.Localization.Msgs.Msg Temperature => new("panels.system.temperature");

            public static global::AlteTor.Localization.Msgs.Msg Bodies => new("panels.system.bodies");

            public static global::AlteTor.Localization.Msgs.Msg GalaxyPosition => new("panels.system.galaxyPosition");

            /// <summary>
            /// The star class arrives as a ready string in "name". Nothing here maps or checks it.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg StarClass(string name) => new("panels.system.starClass", new SingleArgs<MsgArg>(new MsgArg("name", name)));

            public static global::AlteTor.Localization.Msgs.Msg FromHome => new("panels.system.fromHome");

            public static global::AlteTor.Localization.Msgs.Msg Unexplored => new("panels.system.unexplored");

            public static global::AlteTor.Localization.Msgs.Msg Kind => new("panels.system.kind");
        }

        public static class Unavailable
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("panels.unavailable.title");

            public static global::AlteTor.Localization.Msgs.Msg Body => new("panels.unavailable.body");
        }

        public static class Failed
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("panels.failed.title");

            public static global::AlteTor.Localization.Msgs.Msg Body => new("panels.failed.body");

            public static global::AlteTor.Localization.Msgs.Msg Reload => new("panels.failed.reload");
        }

        public static class Transparency
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("panels.transparency.title");

            public static global::AlteTor.Localization.Msgs.Msg About => new("panels.transparency.about");

            /// <summary>
            /// With two values the arguments go in an array wrapper instead of SingleArgs. The time
            /// is passed as the DateTimeOffset itself, not as preformatted text.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Heading(string month, global::System.DateTimeOffset at) => new("panels.transparency.heading", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("month", month), new MsgArg("at", at) }));

            public static global::AlteTor.Localization.Msgs.Msg Previous => new("panels.transparency.previous");

            public static global::AlteTor.Localization.Msgs.Msg Next => new("panels.transparency.next");

            public static global::AlteTor.Localization.Msgs.Msg NumbersTitle => new("panels.transparency.numbersTitle");

            public static global::AlteTor.Localization.Msgs.Msg TextTitle => new("panels.transparency.textTitle");

            /// <summary>
            /// Only the title takes the month. EmptyMonthBody and the None pair take no values at
            /// all.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg EmptyMonthTitle(string month) => new("panels.transparency.emptyMonthTitle", new SingleArgs<MsgArg>(new MsgArg("month", month)));

            public static global::AlteTor.Localization.Msgs.Msg EmptyMonthBody => new("panels.transparency.emptyMonthBody");

            public static global::AlteTor.Localization.Msgs.Msg NoneTitle => new("panels.transparency.noneTitle");

            public static global::AlteTor.Localization.Msgs.Msg NoneBody => new("panels.transparency.noneBody");
        }
    }
}
