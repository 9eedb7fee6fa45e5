/*
 * Supplies the texts of a component gallery: toolbar labels, the options behind toolbar controls,
 * page names, component states and kinds, and sample content. Every member here takes no arguments
 * and returns a fresh Msg holding only its "gallery." key, so there is no state and no required
 * order of reads. Several member names repeat in different scopes, as noted below.
 */
#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static class Gallery
    {
        /// <summary>
        /// Title is the only text directly under Gallery; every other key sits in a nested class.
        /// </summary>
        public static Msg Title => new("gallery.title");

        /// <summary>
        /// Density, Adjustment, Backdrop and Page each also have a nested class of options. Scale
        /// has none, so no scale values are keys in this file.
        /// </summary>
        public static class Toolbar
        {
            /// <summary>
            /// Inside Toolbar, the simple name Page means this property; elsewhere in Gallery it
            /// means the nested class. Code in Toolbar that needs the class must write
            /// Gallery.Page.
            /// </summary>
            public static Msg Page => new("gallery.toolbar.page");

            public static Msg Density => new("gallery.toolbar.density");

            public static Msg Adjustment => new("gallery.toolbar.adjustment");

            public static Msg Scale => new("gallery.toolbar.scale");

            public static Msg Backdrop => new("gallery.toolbar.backdrop");
        }

        public static class Density
        {
            public static Msg Comfortable => new("gallery.density.comfortable");

            public static Msg Compact => new("gallery.density.compact");
        }

        /// <summary>
        /// Three adjustment keys with no numeric argument, so each Msg names the option only.
        /// </summary>
        public static class Adjustment
        {
            public static Msg Standard => new("gallery.adjustment.standard");

            public static Msg Looser => new("gallery.adjustment.looser");

            public static Msg Tighter => new("gallery.adjustment.tighter");
        }

        /// <summary>
        /// Backdrop.Star and Backdrop.Stars are separate keys. Both differ from the nested class
        /// Sample.Star, whose keys start with gallery.sample.star.
        /// </summary>
        public static class Backdrop
        {
            public static Msg Live => new("gallery.backdrop.live");

            public static Msg Flat => new("gallery.backdrop.flat");

            public static Msg White => new("gallery.backdrop.white");

            public static Msg Star => new("gallery.backdrop.star");

            public static Msg Flash => new("gallery.backdrop.flash");

            public static Msg Stars => new("gallery.backdrop.stars");
        }

        /// <summary>
        /// Twelve page names. This Page is the class, distinct from Toolbar.Page, which is a single
        /// label key.
        /// </summary>
        public static class Page
        {
            public static Msg Text => new("gallery.page.text");

            public static Msg Buttons => new("gallery.page.buttons");

            public static Msg Inputs => new("gallery.page.inputs");

            public static Msg Choices => new("gallery.page.choices");

            public static Msg List => new("gallery.page.list");

            public static Msg Display => new("gallery.page.display");

            public static Msg Forms => new("gallery.page.forms");

            public static Msg Status => new("gallery.page.status");

            public static Msg Menu => new("gallery.page.menu");

            public static Msg Tooltip => new("gallery.page.tooltip");

            public static Msg Dialog => new("gallery.page.dialog");

            public static Msg Confirm => new("gallery.page.confirm");
        }

        /// <summary>
        /// Eleven separate state keys, covering interaction, availability, loading, error, content
        /// and on/off. Combined states therefore need separate Msg values.
        /// </summary>
        public static class State
        {
            public static Msg Normal => new("gallery.state.normal");

            public static Msg Hover => new("gallery.state.hover");

            public static Msg Pressed => new("gallery.state.pressed");

            public static Msg Focus => new("gallery.state.focus");

            public static Msg Disabled => new("gallery.state.disabled");

            public static Msg Loading => new("gallery.state.loading");

            /// <summary>
            /// State.Error (gallery.state.error) and Sample.Error (gallery.sample.error) are
            /// different keys despite the same member name.
            /// </summary>
            public static Msg Error => new("gallery.state.error");

            public static Msg Empty => new("gallery.state.empty");

            public static Msg Filled => new("gallery.state.filled");

            public static Msg On => new("gallery.state.on");

            public static Msg Off => new("gallery.state.off");
        }

        /// <summary>
        /// Kind puts button styles and control kinds in one class. Kind.Text is gallery.kind.text,
        /// not Page.Text's gallery.page.text.
        /// </summary>
        public static class Kind
        {
            public static Msg Primary => new("gallery.kind.primary");

            public static Msg Secondary => new("gallery.kind.secondary");

            public static Msg Ghost => new("gallery.kind.ghost");

            public static Msg Danger => new("gallery.kind.danger");

            public static Msg Icon => new("gallery.kind.icon");

            public static Msg Toggle => new("gallery.kind.toggle");

            public static Msg Text => new("gallery.kind.text");

            public static Msg Checkbox => new("gallery.kind.checkbox");

            public static Msg Switch => new("gallery.kind.switch");

            public static Msg Select => new("gallery.kind.select");

            public static Msg Radio => new("gallery.kind.radio");

            public static Msg Slider => new("gallery.kind.slider");
        }

        public static class Sample
        {
            /// <summary>
            /// Inside Sample, and in Star nested within it, the simple name System means this
            /// property, not the root namespace. Code added there that needs System types must
            /// write global::System, as the other files do for DateTimeOffset.
            /// </summary>
            public static Msg System => new("gallery.sample.system");

            public static Msg Title => new("gallery.sample.title");

            public static Msg Heading => new("gallery.sample.heading");

            public static Msg Body => new("gallery.sample.body");

            public static Msg Label => new("gallery.sample.label");

            public static Msg Caption => new("gallery.sample.caption");

            public static Msg Cut => new("gallery.sample.cut");

            public static Msg Save => new("gallery.sample.save");

            public static Msg Export => new("gallery.sample.export");

            public static Msg Details => new("gallery.sample.details");

            public static Msg Delete => new("gallery.sample.delete");

            public static Msg Pin => new("gallery.sample.pin");

            public static Msg DisabledReason => new("gallery.sample.disabledReason");

            public static Msg FleetName => new("gallery.sample.fleetName");

            public static Msg FleetPlaceholder => new("gallery.sample.fleetPlaceholder");

            public static Msg Password => new("gallery.sample.password");

            public static Msg Amount => new("gallery.sample.amount");

            public static Msg Notes => new("gallery.sample.notes");

            public static Msg Accept => new("gallery.sample.accept");

            public static Msg Notify => new("gallery.sample.notify");

            public static Msg Small => new("gallery.sample.small");

            public static Msg Medium => new("gallery.sample.medium");

            public static Msg Large => new("gallery.sample.large");

            /// <summary>
            /// Iron, Copper, Carbon and Water are four separate keys. There is no list or enum
            /// here, so going through them means naming each member.
            /// </summary>
            public static Msg Iron => new("gallery.sample.iron");

            public static Msg Copper => new("gallery.sample.copper");

            public static Msg Carbon => new("gallery.sample.carbon");

            public static Msg Water => new("gallery.sample.water");

            public static Msg Volume => new("gallery.sample.volume");

            public static Msg Mining => new("gallery.sample.mining");

            public static Msg Logistics => new("gallery.sample.logistics");

            public static Msg Operating => new("gallery.sample.operating");

            public static Msg LowFuel => new("gallery.sample.lowFuel");

            public static Msg Down => new("gallery.sample.down");

            public static Msg Scheduled => new("gallery.sample.scheduled");

            /// <summary>
            /// Sample.Idle (gallery.sample.idle) is not Admin.Lock.Idle (admin.lock.idle), though
            /// both are bare keys with the same member name.
            /// </summary>
            public static Msg Idle => new("gallery.sample.idle");

            public static Msg Guide => new("gallery.sample.guide");

            public static Msg Site => new("gallery.sample.site");

            public static Msg Code => new("gallery.sample.code");

            public static Msg Email => new("gallery.sample.email");

            public static Msg EmailHint => new("gallery.sample.emailHint");

            public static Msg Info => new("gallery.sample.info");

            public static Msg Success => new("gallery.sample.success");

            public static Msg Warning => new("gallery.sample.warning");

            public static Msg Error => new("gallery.sample.error");

            public static Msg TabsClosed => new("gallery.sample.tabsClosed");

            public static Msg Saved => new("gallery.sample.saved");

            public static Msg Open => new("gallery.sample.open");

            public static Msg OpenWindow => new("gallery.sample.openWindow");

            public static Msg Rename => new("gallery.sample.rename");

            public static Msg Follow => new("gallery.sample.follow");

            public static Msg SendTo => new("gallery.sample.sendTo");

            public static Msg Aurora => new("gallery.sample.aurora");

            public static Msg Borealis => new("gallery.sample.borealis");

            public static Msg Scrap => new("gallery.sample.scrap");

            public static Msg ScrapReason => new("gallery.sample.scrapReason");

            /// <summary>
            /// RenameTitle, ScrapTitle and ScrapMessage are separate keys beside Rename and Scrap;
            /// none of them is derived from another.
            /// </summary>
            public static Msg RenameTitle => new("gallery.sample.renameTitle");

            public static Msg ScrapTitle => new("gallery.sample.scrapTitle");

            public static Msg ScrapMessage => new("gallery.sample.scrapMessage");

            /// <summary>
            /// Twelve star names, with members in alphabetical order from Achernar to Sirius. The
            /// order is only textual, since nothing here enumerates them.
            /// </summary>
            public static class Star
            {
                public static Msg Achernar => new("gallery.sample.star.achernar");

                public static Msg Aldebaran => new("gallery.sample.star.aldebaran");

                public static Msg Altair => new("gallery.sample.star.altair");

                public static Msg Antares => new("gallery.sample.star.antares");

                public static Msg Arcturus => new("gallery.sample.star.arcturus");

                public static Msg Betelgeuse => new("gallery.sample.star.betelgeuse");

                public static Msg Canopus => new("gallery.sample.star.canopus");

                public static Msg Capella => new("gallery.sample.star.capella");

                public static Msg Deneb => new("gallery.sample.star.deneb");

                public static Msg Polaris => new("gallery.sample.star.polaris");

                public static Msg Procyon => new("gallery.sample.star.procyon");

                public static Msg Sirius => new("gallery.sample.star.sirius");
            }
        }
    }
}
