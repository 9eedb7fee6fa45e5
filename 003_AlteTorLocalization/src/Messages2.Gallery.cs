#pragma warning disable CA1310, CA1863
using AlteTor.Localization.Msgs;

namespace AlteTor.Localization;

public static partial class Messages2
{
    /// <summary>
    /// Gallery keys all start with "gallery.", and each nested class adds one segment. Sample.Star
    /// adds a fourth, as in "gallery.sample.star.sirius".
    /// </summary>
    public static class Gallery
    {
        /// <summary>
        /// This top-level title is "gallery.title". It is a different key from Sample.Title, which
        /// is "gallery.sample.title".
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg Title => new("gallery.title");

        /// <summary>
        /// These entries label the toolbar controls. The choices offered under them sit in the
        /// sibling classes of the same name, so Toolbar.Density ("gallery.toolbar.density") and
        /// Density.Compact ("gallery.density.compact") are different keys.
        /// </summary>
        public static class Toolbar
        {
            public static global::AlteTor.Localization.Msgs.Msg Page => new("gallery.toolbar.page");

            public static global::AlteTor.Localization.Msgs.Msg Density => new("gallery.toolbar.density");

            public static global::AlteTor.Localization.Msgs.Msg Adjustment => new("gallery.toolbar.adjustment");

            public static global::AlteTor.Localization.Msgs.Msg Scale => new("gallery.toolbar.scale");

            public static global::AlteTor.Localization.Msgs.Msg Backdrop => new("gallery.toolbar.backdrop");
        }

        public static class Density
        {
            public static global::AlteTor.Localization.Msgs.Msg Comfortable => new("gallery.density.comfortable");

            public static global::AlteTor.Localization.Msgs.Msg Compact => new("gallery.density.compact");
        }

        public static class Adjustment
        {
            public static global::AlteTor.Localization.Msgs.Msg Standard => new("gallery.adjustment.standard");

            public static global::AlteTor.Localization.Msgs.Msg Looser => new("gallery.adjustment.looser");

            public static global::AlteTor.Localization.Msgs.Msg Tighter => new("gallery.adjustment.tighter");
        }

        public static class Backdrop
        {
            public static global::AlteTor.Localization.Msgs.Msg Live => new("gallery.backdrop.live");

            public static global::AlteTor.Localization.Msgs.Msg Flat => new("gallery.backdrop.flat");

            public static global::AlteTor.Localization.Msgs.Msg White => new("gallery.backdrop.white");

            /// <summary>
            /// Star and Stars below are two separate keys that differ by one letter, so keep both
            /// strings exactly as written. Backdrop.Star is a single key and has nothing to do with
            /// the Sample.Star class of names.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Star => new("gallery.backdrop.star");

            public static global::AlteTor.Localization.Msgs.Msg Flash => new("gallery.backdrop.flash");

            public static global::AlteTor.Localization.Msgs.Msg Stars => new("gallery.backdrop.stars");
        }

        public static class Page
        {
            public static global::AlteTor.Localization.Msgs.Msg Text => new("gallery.page.text");

            public static global::AlteTor.Localization.Msgs.Msg Buttons => new("gallery.page.buttons");

            public static global::AlteTor.Localization.Msgs.Msg Inputs => new("gallery.page.inputs");

            public static global::AlteTor.Localization.Msgs.Msg Choices => new("gallery.page.choices");

            public static global::AlteTor.Localization.Msgs.Msg List => new("gallery.page.list");

            public static global::AlteTor.Localization.Msgs.Msg Display => new("gallery.page.display");

            public static global::AlteTor.Localization.Msgs.Msg Forms => new("gallery.page.forms");

            public static global::AlteTor.Localization.Msgs.Msg Status => new("gallery.page.status");

            public static global::AlteTor.Localization.Msgs.Msg Menu => new("gallery.page.menu");

            public static global::AlteTor.Localization.Msgs.Msg Tooltip => new("gallery.page.tooltip");

            public static global::AlteTor.Localization.Msgs.Msg Dialog => new("gallery.page.dialog");

            public static global::AlteTor.Localization.Msgs.Msg Confirm => new("gallery.page.confirm");
        }

        /// <summary>
        /// State.Error ("gallery.state.error") and Sample.Error ("gallery.sample.error") are
        /// distinct keys despite sharing a member name.
        /// </summary>
        public static class State
        {
            public static global::AlteTor.Localization.Msgs.Msg Normal => new("gallery.state.normal");

            public static global::AlteTor.Localization.Msgs.Msg Hover => new("gallery.state.hover");

            public static global::AlteTor.Localization.Msgs.Msg Pressed => new("gallery.state.pressed");

            public static global::AlteTor.Localization.Msgs.Msg Focus => new("gallery.state.focus");

            public static global::AlteTor.Localization.Msgs.Msg Disabled => new("gallery.state.disabled");

            public static global::AlteTor.Localization.Msgs.Msg Loading => new("gallery.state.loading");

            public static global::AlteTor.Localization.Msgs.Msg Error => new("gallery.state.error");

            public static global::AlteTor.Localization.Msgs.Msg Empty => new("gallery.state.empty");

            public static global::AlteTor.Localization.Msgs.Msg Filled => new("gallery.state.filled");

            public static global::AlteTor.Localization.Msgs.Msg On => new("gallery.state.on");

            public static global::AlteTor.Localization.Msgs.Msg Off => new("gallery.state.off");
        }

        /// <summary>
        /// Kind.Text ("gallery.kind.text") and Page.Text ("gallery.page.text") are separate keys
        /// despite the shared name.
        /// </summary>
        public static class Kind
        {
            public static global::AlteTor.Localization.Msgs.Msg Primary => new("gallery.kind.primary");

            public static global::AlteTor.Localization.Msgs.Msg Secondary => new("gallery.kind.secondary");

            public static global::AlteTor.Localization.Msgs.Msg Ghost => new("gallery.kind.ghost");

            public static global::AlteTor.Localization.Msgs.Msg Danger => new("gallery.kind.danger");

            public static global::AlteTor.Localization.Msgs.Msg Icon => new("gallery.kind.icon");

            public static global::AlteTor.Localization.Msgs.Msg Toggle => new("gallery.kind.toggle");

            public static global::AlteTor.Localization.Msgs.Msg Text => new("gallery.kind.text");

            public static global::AlteTor.Localization.Msgs.Msg Checkbox => new("gallery.kind.checkbox");

            public static global::AlteTor.Localization.Msgs.Msg Switch => new("gallery.kind.switch");

            public static global::AlteTor.Localization.Msgs.Msg Select => new("gallery.kind.select");

            public static global::AlteTor.Localization.Msgs.Msg Radio => new("gallery.kind.radio");

            public static global::AlteTor.Localization.Msgs.Msg Slider => new("gallery.kind.slider");
        }

        /// <summary>
        /// None of the Sample entries pass named values. Each one is a fixed key whose text stands
        /// alone.
        /// </summary>
        public static class Sample
        {
            /// <summary>
            /// A member named System inside Sample hides the System namespace for code in this
            /// class. Anything from that namespace written here needs global::System.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg System => new("gallery.sample.system");

            public static global::AlteTor.Localization.Msgs.Msg Title => new("gallery.sample.title");

            public static global::AlteTor.Localization.Msgs.Msg Heading => new("gallery.sample.heading");

            public static global::AlteTor.Localization.Msgs.Msg Body => new("gallery.sample.body");

            public static global::AlteTor.Localization.Msgs.Msg Label => new("gallery.sample.label");

            public static global::AlteTor.Localization.Msgs.Msg Caption => new("gallery.sample.caption");

            public static global::AlteTor.Localization.Msgs.Msg Cut => new("gallery.sample.cut");

            public static global::AlteTor.Localization.Msgs.Msg Save => new("gallery.sample.save");

            public static global::AlteTor.Localization.Msgs.Msg Export => new("gallery.sample.export");

            public static global::AlteTor.Localization.Msgs.Msg Details => new("gallery.sample.details");

            public static global::AlteTor.Localization.Msgs.Msg Delete => new("gallery.sample.delete");

            public static global::AlteTor.Localization.Msgs.Msg Pin => new("gallery.sample.pin");

            public static global::AlteTor.Localization.Msgs.Msg DisabledReason => new("gallery.sample.disabledReason");

            public static global::AlteTor.Localization.Msgs.Msg FleetName => new("gallery.sample.fleetName");

            public static global::AlteTor.Localization.Msgs.Msg FleetPlaceholder => new("gallery.sample.fleetPlaceholder");

            public static global::AlteTor.Localization.Msgs.Msg Password => new("gallery.sample.password");

            public static global::AlteTor.Localization.Msgs.Msg Amount => new("gallery.sample.amount");

            public static global::AlteTor.Localization.Msgs.Msg Notes => new("gallery.sample.notes");

            public static global::AlteTor.Localization.Msgs.Msg Accept => new("gallery.sample.accept");

            public static global::AlteTor.Localization.Msgs.Msg Notify => new("gallery.sample.notify");

            public static global::AlteTor.Localization.Msgs.Msg Small => new("gallery.sample.small");

            public static global::AlteTor.Localization.Msgs.Msg Medium => new("gallery.sample.medium");

            public static global::AlteTor.Localization.Msgs.Msg Large => new("gallery.sample.large");

            public static global::AlteTor.Localization.Msgs.Msg Iron => new("gallery.sample.iron");

            public static global::AlteTor.Localization.Msgs.Msg Copper => new("gallery.sample.copper");

            public static global::AlteTor.Localization.Msgs.Msg Carbon => new("gallery.sample.carbon");

            public static global::AlteTor.Localization.Msgs.Msg Water => new("gallery.sample.water");

            public static global::AlteTor.Localization.Msgs.Msg Volume => new("gallery.sample.volume");

            public static global::AlteTor.Localization.Msgs.Msg Mining => new("gallery.sample.mining");

            public static global::AlteTor.Localization.Msgs.Msg Logistics => new("gallery.sample.logistics");

            public static global::AlteTor.Localization.Msgs.Msg Operating => new("gallery.sample.operating");

            public static global::AlteTor.Localization.Msgs.Msg LowFuel => new("gallery.sample.lowFuel");

            public static global::AlteTor.Localization.Msgs.Msg Down => new("gallery.sample.down");

            public static global::AlteTor.Localization.Msgs.Msg Scheduled => new("gallery.sample.scheduled");

            public static global::AlteTor.Localization.Msgs.Msg Idle => new("gallery.sample.idle");

            public static global::AlteTor.Localization.Msgs.Msg Guide => new("gallery.sample.guide");

            public static global::AlteTor.Localization.Msgs.Msg Site => new("gallery.sample.site");

            public static global::AlteTor.Localization.Msgs.Msg Code => new("gallery.sample.code");

            public static global::AlteTor.Localization.Msgs.Msg Email => new("gallery.sample.email");

            public static global::AlteTor.Localization.Msgs.Msg EmailHint => new("gallery.sample.emailHint");

            public static global::AlteTor.Localization.Msgs.Msg Info => new("gallery.sample.info");

            public static global::AlteTor.Localization.Msgs.Msg Success => new("gallery.sample.success");

            public static global::AlteTor.Localization.Msgs.Msg Warning => new("gallery.sample.warning");

            public static global::AlteTor.Localization.Msgs.Msg Error => new("gallery.sample.error");

            public static global::AlteTor.Localization.Msgs.Msg TabsClosed => new("gallery.sample.tabsClosed");

            public static global::AlteTor.Localization.Msgs.Msg Saved => new("gallery.sample.saved");

            public static global::AlteTor.Localization.Msgs.Msg Open => new("gallery.sample.open");

            public static global::AlteTor.Localization.Msgs.Msg OpenWindow => new("gallery.sample.openWindow");

            public static global::AlteTor.Localization.Msgs.Msg Rename => new("gallery.sample.rename");

            public static global::AlteTor.Localization.Msgs.Msg Follow => new("gallery.sample.follow");

            public static global::AlteTor.Localization.Msgs.Msg SendTo => new("gallery.sample.sendTo");

            public static global::AlteTor.Localization.Msgs.Msg Aurora => new("gallery.sample.aurora");

            public static global::AlteTor.Localization.Msgs.Msg Borealis => new("gallery.sample.borealis");

            public static global::AlteTor.Localization.Msgs.Msg Scrap => new("gallery.sample.scrap");

            public static global::AlteTor.Localization.Msgs.Msg ScrapReason => new("gallery.sample.scrapReason");

            public static global::AlteTor.Localization.Msgs.Msg RenameTitle => new("gallery.sample.renameTitle");

            public static global::AlteTor.Localization.Msgs.Msg ScrapTitle => new("gallery.sample.scrapTitle");

            public static global::AlteTor.Localization.Msgs.Msg ScrapMessage => new("gallery.sample.scrapMessage");

            /// <summary>
            /// Each star name is its own key, listed alphabetically. A new one keeps the same
            /// lowercase key form, e.g. Sirius gives "gallery.sample.star.sirius".
            /// </summary>
            public static class Star
            {
                public static global::AlteTor.Localization.Msgs.Msg Achernar => new("gallery.sample.star.achernar");

                public static global::AlteTor.Localization.Msgs.Msg Aldebaran => new("gallery.sample.star.aldebaran");

                public static global::AlteTor.Localization.Msgs.Msg Altair => new("gallery.sample.star.altair");

                public static global::AlteTor.Localization.Msgs.Msg Antares => new("gallery.sample.star.antares");

                public static global::AlteTor.Localization.Msgs.Msg Arcturus => new("gallery.sample.star.arcturus");

                public static global::AlteTor.Localization.Msgs.Msg Betelgeuse => new("gallery.sample.star.betelgeuse");

                public static global::AlteTor.Localization.Msgs.Msg Canopus => new("gallery.sample.star.canopus");

                public static global::AlteTor.Localization.Msgs.Msg Capella => new("gallery.sample.star.capella");

                public static global::AlteTor.Localization.Msgs.Msg Deneb => new("gallery.sample.star.deneb");

                public static global::AlteTor.Localization.Msgs.Msg Polaris => new("gallery.sample.star.polaris");

                public static global::AlteTor.Localization.Msgs.Msg Procyon => new("gallery.sample.star.procyon");

                public static global::AlteTor.Localization.Msgs.Msg Sirius => new("gallery.sample.star.sirius");
            }
        }
    }
}
