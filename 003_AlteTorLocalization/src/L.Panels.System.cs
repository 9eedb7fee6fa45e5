#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static partial class Panels
    {
        public static partial class Body
        {
            /// <summary>
            /// Keys follow the class path in lower camel case without the L prefix, so
            /// Panels.Body.Radius reads "panels.body.radius". Renaming the member leaves the key
            /// unchanged. Editing the string changes which text is looked up. Each read builds a
            /// new Msg, because the property is expression-bodied.
            /// </summary>
            public static Msg Radius => new("panels.body.radius");

            public static Msg Orbit => new("panels.body.orbit");

            public static Msg Year => new("panels.body.year");

            public static Msg Day => new("panels.body.day");

            public static Msg Orbits => new("panels.body.orbits");

            public static Msg Pending => new("panels.body.pending");

            public static Msg Fly => new("panels.body.fly");

            /// <summary>
            /// The string "code" has to match the placeholder name used in the text for this key.
            /// Renaming the C# parameter changes nothing, but editing that string does.
            /// </summary>
            public static Msg Title(string code) => new("panels.body.title", [new MsgArg("code", code)]);
        }

        /// <summary>
        /// Naming this class System hides the System namespace everywhere inside Panels. That is
        /// why DateTimeOffset further down is written as global::System.DateTimeOffset.
        /// </summary>
        public static class System
        {
            public static Msg Title(string code) => new("panels.system.title", [new MsgArg("code", code)]);

            public static Msg About => new("panels.system.about");

            public static Msg Star => new("panels.system.star");

            public static Msg Temperature => new("panels.system.temperature");

            public static Msg Bodies => new("panels.system.bodies");

            public static Msg GalaxyPosition => new("panels.system.galaxyPosition");

            /// <summary>
            /// The star class arrives as a ready string in "name". Nothing here maps or checks it.
            /// </summary>
            public static Msg StarClass(string name) => new("panels.system.starClass", [new MsgArg("name", name)]);

            public static Msg FromHome => new("panels.system.fromHome");

            public static Msg Unexplored => new("panels.system.unexplored");

            public static Msg Kind => new("panels.system.kind");
        }

        public static class Unavailable
        {
            public static Msg Title => new("panels.unavailable.title");

            public static Msg Body => new("panels.unavailable.body");
        }

        public static class Failed
        {
            public static Msg Title => new("panels.failed.title");

            public static Msg Body => new("panels.failed.body");

            public static Msg Reload => new("panels.failed.reload");
        }

        public static class Transparency
        {
            public static Msg Title => new("panels.transparency.title");

            public static Msg About => new("panels.transparency.about");

            /// <summary>
            /// With two values both arguments go in one two-element list. The time
            /// is passed as the DateTimeOffset itself, not as preformatted text.
            /// </summary>
            public static Msg Heading(string month, global::System.DateTimeOffset at) => new("panels.transparency.heading", [new MsgArg("month", month), new MsgArg("at", at)]);

            public static Msg Previous => new("panels.transparency.previous");

            public static Msg Next => new("panels.transparency.next");

            public static Msg NumbersTitle => new("panels.transparency.numbersTitle");

            public static Msg TextTitle => new("panels.transparency.textTitle");

            /// <summary>
            /// Only the title takes the month. EmptyMonthBody and the None pair take no values at
            /// all.
            /// </summary>
            public static Msg EmptyMonthTitle(string month) => new("panels.transparency.emptyMonthTitle", [new MsgArg("month", month)]);

            public static Msg EmptyMonthBody => new("panels.transparency.emptyMonthBody");

            public static Msg NoneTitle => new("panels.transparency.noneTitle");

            public static Msg NoneBody => new("panels.transparency.noneBody");
        }
    }
}
