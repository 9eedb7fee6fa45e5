/*
 * Maps the text of each panel to localization keys. Every static property or method here builds a
 * new Msg from a dotted key string. A message with runtime values also gets a collection of named
 * MsgArg values, and a message without any passes null. The nesting of the static classes mirrors
 * the key, so Settings.Account.TwoFactor.TurnOn carries
 * "panels.settings.account.twoFactor.turnOn". Nothing is cached, looked up or formatted here: each
 * read allocates a fresh Msg, and strings, doubles and DateTimeOffset values keep their types
 * until whatever consumes the Msg renders it.
 */
using System;

namespace AlteTor.Localization;

public static partial class L
{
    public static partial class Panels
    {
        public static partial class Body
        {
            /// <summary>
            /// The getter is expression-bodied, so each read runs the constructor again instead of
            /// returning a stored instance. The null second argument is how a message with no
            /// placeholder values is built throughout this file.
            /// </summary>
            public static Msg About => new Msg("panels.body.about", null);

            /// <summary>
            /// The key is an ordinary string literal. Renaming the C# property leaves the key
            /// unchanged, and the compiler does not check a typo inside the literal, so a changed
            /// literal only shows up when the message is resolved.
            /// </summary>
            public static Msg Kind => new Msg("panels.body.kind", null);
        }

        public static partial class Shortcuts
        {
            /// <summary>
            /// None of the shortcut messages takes an argument. No key combination is embedded in
            /// any of them, so a binding shown beside one of these labels has to be supplied
            /// separately by the caller.
            /// </summary>
            public static Msg MiddleClick => new Msg("panels.shortcuts.middleClick", null);

            public static Msg DoubleClickTab => new Msg("panels.shortcuts.doubleClickTab", null);

            public static Msg MouseBack => new Msg("panels.shortcuts.mouseBack", null);

            public static Msg MouseForward => new Msg("panels.shortcuts.mouseForward", null);

            /// <summary>
            /// General under Shortcuts and General under Settings have different keys
            /// ("panels.shortcuts.general" and "panels.settings.general"). They are separate
            /// messages even though the C# names match.
            /// </summary>
            public static Msg General => new Msg("panels.shortcuts.general", null);

            public static Msg Settings => new Msg("panels.shortcuts.settings", null);

            public static Msg Recent => new Msg("panels.shortcuts.recent", null);

            public static Msg MoveTab => new Msg("panels.shortcuts.moveTab", null);

            public static Msg TabMenu => new Msg("panels.shortcuts.tabMenu", null);

            public static Msg Fullscreen => new Msg("panels.shortcuts.fullscreen", null);

            public static Msg DragTab => new Msg("panels.shortcuts.dragTab", null);

            /// <summary>
            /// DragATab and DragTab are two independent keys that differ only by the inner A.
            /// Nothing here relates them, so callers pick one explicitly.
            /// </summary>
            public static Msg DragATab => new Msg("panels.shortcuts.dragATab", null);

            public static Msg Palette => new Msg("panels.shortcuts.palette", null);

            /// <summary>
            /// Unbound is a fixed message with no argument. It does not carry the name of the
            /// action that lacks a binding.
            /// </summary>
            public static Msg Unbound => new Msg("panels.shortcuts.unbound", null);
        }

        /// <summary>
        /// Unlike Panels, Body and Shortcuts, this class is not declared partial. The language then
        /// requires all of its members to appear in this single declaration, including the nested
        /// sections below.
        /// </summary>
        public static class Settings
        {
            /// <summary>
            /// Settings has its own About, distinct from Body.About and Controls.About, because the
            /// key path includes every enclosing class name.
            /// </summary>
            public static Msg Title => new Msg("panels.settings.title", null);

            public static Msg About => new Msg("panels.settings.about", null);

            public static Msg General => new Msg("panels.settings.general", null);

            public static Msg Sections => new Msg("panels.settings.sections", null);

            /// <summary>
            /// Restore takes no section. The section name appears only in the Restored confirmation
            /// below.
            /// </summary>
            public static Msg Restore => new Msg("panels.settings.restore", null);

            /// <summary>
            /// A message with one value carries a one-element list of MsgArg. A message with two or
            /// more carries them all in one list, in parameter order. The value is named by the
            /// string "seconds", not by the C# parameter name, so the parameter can be renamed
            /// without touching the message. The number is taken as a double, so RestoreHint(5)
            /// stores 5.0, and an int argument converts implicitly.
            /// </summary>
            public static Msg RestoreHint(double seconds) => new Msg("panels.settings.restoreHint", [new MsgArg("seconds", seconds)]);

            /// <summary>
            /// The section argument is plain text, not a Msg. A localized section title therefore
            /// has to be rendered to a string before the call. For example, Restored("Graphics")
            /// yields key "panels.settings.restored" with the single pair section = "Graphics".
            /// </summary>
            public static Msg Restored(string section) => new Msg("panels.settings.restored", [new MsgArg("section", section)]);

            /// <summary>
            /// AtDefaults is a separate parameterless key. Choosing between it and Restored is left
            /// to the caller.
            /// </summary>
            public static Msg AtDefaults => new Msg("panels.settings.atDefaults", null);

            /// <summary>
            /// The clock labels below hold the key prefix "panels.settings.clock", which comes from
            /// the class name Clock and not from any value.
            /// </summary>
            public static class Clock
            {
                public static Msg Label => new Msg("panels.settings.clock.label", null);

                /// <summary>
                /// Language, H24 and H12 all name their argument "example", so each template can
                /// use the same placeholder. The caller formats the sample time itself, for example
                /// H24("14:05") stores example = "14:05" unchanged.
                /// </summary>
                public static Msg Language(string example) => new Msg("panels.settings.clock.language", [new MsgArg("example", example)]);

                public static Msg H24(string example) => new Msg("panels.settings.clock.h24", [new MsgArg("example", example)]);

                public static Msg H12(string example) => new Msg("panels.settings.clock.h12", [new MsgArg("example", example)]);
            }

            /// <summary>
            /// This class named TimeZone sits inside Settings, so inside this nesting it shadows
            /// the simple name of System.TimeZone. Code here that needs the framework type would
            /// have to qualify it.
            /// </summary>
            public static class TimeZone
            {
                public static Msg Label => new Msg("panels.settings.timeZone.label", null);

                /// <summary>
                /// The zone is passed through as text with no validation. An empty string is stored
                /// as given under the name "zone".
                /// </summary>
                public static Msg Value(string zone) => new Msg("panels.settings.timeZone.value", [new MsgArg("zone", zone)]);
            }

            public static class Interface
            {
                public static Msg Title => new Msg("panels.settings.interface.title", null);

                public static Msg Scale => new Msg("panels.settings.interface.scale", null);

                /// <summary>
                /// No conversion is applied to percent. ScaleValue(125) stores 125.0 and
                /// ScaleValue(1.25) stores 1.25, so the caller and the template must agree on which
                /// range is meant.
                /// </summary>
                public static Msg ScaleValue(double percent) => new Msg("panels.settings.interface.scaleValue", [new MsgArg("percent", percent)]);

                public static Msg Density => new Msg("panels.settings.interface.density", null);

                /// <summary>
                /// The three density choices are separate parameterless keys rather than one
                /// message with an argument. Adding a fourth level means adding another property
                /// and key.
                /// </summary>
                public static Msg DensityLooser => new Msg("panels.settings.interface.densityLooser", null);

                public static Msg DensityStandard => new Msg("panels.settings.interface.densityStandard", null);

                public static Msg DensityTighter => new Msg("panels.settings.interface.densityTighter", null);

                public static Msg DensityHint => new Msg("panels.settings.interface.densityHint", null);

                /// <summary>
                /// ReduceTransparency and ReduceTransparencyHint follow the pattern used across
                /// Settings. A label and its explanatory text are two keys, the hint key being the
                /// label key with "Hint" appended.
                /// </summary>
                public static Msg ReduceTransparency => new Msg("panels.settings.interface.reduceTransparency", null);

                public static Msg ReduceTransparencyHint => new Msg("panels.settings.interface.reduceTransparencyHint", null);
            }

            public static class Accessibility
            {
                public static Msg Title => new Msg("panels.settings.accessibility.title", null);

                public static Msg ReducedMotion => new Msg("panels.settings.accessibility.reducedMotion", null);

                public static Msg ReducedMotionHint => new Msg("panels.settings.accessibility.reducedMotionHint", null);

                public static Msg ColorVision => new Msg("panels.settings.accessibility.colorVision", null);

                public static Msg ColorVisionHint => new Msg("panels.settings.accessibility.colorVisionHint", null);

                public static Msg Comfort => new Msg("panels.settings.accessibility.comfort", null);

                public static Msg ComfortAbout => new Msg("panels.settings.accessibility.comfortAbout", null);

                public static Msg Smoothing => new Msg("panels.settings.accessibility.smoothing", null);

                /// <summary>
                /// The smoothing levels None, Light, Standard and Strong are independent keys.
                /// Nothing here orders them or ties them to numeric values.
                /// </summary>
                public static Msg SmoothingNone => new Msg("panels.settings.accessibility.smoothingNone", null);

                public static Msg SmoothingLight => new Msg("panels.settings.accessibility.smoothingLight", null);

                public static Msg SmoothingStandard => new Msg("panels.settings.accessibility.smoothingStandard", null);

                public static Msg SmoothingStrong => new Msg("panels.settings.accessibility.smoothingStrong", null);

                public static Msg SmoothingHint => new Msg("panels.settings.accessibility.smoothingHint", null);

                public static Msg MaximumSpeed => new Msg("panels.settings.accessibility.maximumSpeed", null);

                /// <summary>
                /// The speed choices use the prefix "speed" while their heading uses
                /// "maximumSpeed". Both the key strings and the C# names keep that split.
                /// </summary>
                public static Msg SpeedUnlimited => new Msg("panels.settings.accessibility.speedUnlimited", null);

                public static Msg SpeedModerate => new Msg("panels.settings.accessibility.speedModerate", null);

                public static Msg SpeedSlow => new Msg("panels.settings.accessibility.speedSlow", null);

                public static Msg MaximumSpeedHint => new Msg("panels.settings.accessibility.maximumSpeedHint", null);

                public static Msg FieldOfView => new Msg("panels.settings.accessibility.fieldOfView", null);

                /// <summary>
                /// The angle is stored as the double it was given under the name "degrees".
                /// FieldOfViewValue(90) stores 90.0, with no rounding or unit conversion here.
                /// </summary>
                public static Msg FieldOfViewValue(double degrees) => new Msg("panels.settings.accessibility.fieldOfViewValue", [new MsgArg("degrees", degrees)]);

                public static Msg FieldOfViewHint => new Msg("panels.settings.accessibility.fieldOfViewHint", null);
            }

            public static class Graphics
            {
                public static Msg Title => new Msg("panels.settings.graphics.title", null);

                public static Msg Tier => new Msg("panels.settings.graphics.tier", null);

                /// <summary>
                /// Tier labels are plain keys. The setting value they describe is not part of the
                /// message.
                /// </summary>
                public static Msg TierLow => new Msg("panels.settings.graphics.tierLow", null);

                public static Msg TierMedium => new Msg("panels.settings.graphics.tierMedium", null);

                public static Msg TierHigh => new Msg("panels.settings.graphics.tierHigh", null);

                public static Msg TierHint => new Msg("panels.settings.graphics.tierHint", null);

                public static Msg Vsync => new Msg("panels.settings.graphics.vsync", null);

                public static Msg VsyncHint => new Msg("panels.settings.graphics.vsyncHint", null);

                public static Msg FpsCap => new Msg("panels.settings.graphics.fpsCap", null);

                /// <summary>
                /// The no-cap case has its own key, FpsNone. Nothing here maps zero or any other
                /// sentinel number to it, so callers choose between FpsNone and FpsValue
                /// themselves.
                /// </summary>
                public static Msg FpsNone => new Msg("panels.settings.graphics.fpsNone", null);

                /// <summary>
                /// FpsValue(60) stores fps = 60.0. Like every double argument in this file, an int
                /// converts implicitly.
                /// </summary>
                public static Msg FpsValue(double fps) => new Msg("panels.settings.graphics.fpsValue", [new MsgArg("fps", fps)]);

                public static Msg FpsHint => new Msg("panels.settings.graphics.fpsHint", null);

                public static Msg PopOutStage => new Msg("panels.settings.graphics.popOutStage", null);

                public static Msg PopOutStageHint => new Msg("panels.settings.graphics.popOutStageHint", null);

                /// <summary>
                /// Preparing and HalfRate take no arguments, so any rate or progress figure would
                /// have to be shown beside them rather than inside them.
                /// </summary>
                public static Msg Preparing => new Msg("panels.settings.graphics.preparing", null);

                public static Msg HalfRate => new Msg("panels.settings.graphics.halfRate", null);
            }

            public static class Controls
            {
                public static Msg Title => new Msg("panels.settings.controls.title", null);

                public static Msg About => new Msg("panels.settings.controls.about", null);

                /// <summary>
                /// Orbit, Pan and Zoom are parameterless labels. SensitivityValue below carries
                /// only a percent, not which control it belongs to.
                /// </summary>
                public static Msg Orbit => new Msg("panels.settings.controls.orbit", null);

                public static Msg Pan => new Msg("panels.settings.controls.pan", null);

                public static Msg Zoom => new Msg("panels.settings.controls.zoom", null);

                /// <summary>
                /// One key serves every sensitivity readout. SensitivityValue(150) stores percent =
                /// 150.0, whichever of the three controls it sits beside.
                /// </summary>
                public static Msg SensitivityValue(double percent) => new Msg("panels.settings.controls.sensitivityValue", [new MsgArg("percent", percent)]);

                public static Msg InvertVertical => new Msg("panels.settings.controls.invertVertical", null);

                public static Msg InvertVerticalHint => new Msg("panels.settings.controls.invertVerticalHint", null);

                public static Msg InvertHorizontal => new Msg("panels.settings.controls.invertHorizontal", null);

                public static Msg InvertHorizontalHint => new Msg("panels.settings.controls.invertHorizontalHint", null);

                public static Msg InvertWheel => new Msg("panels.settings.controls.invertWheel", null);

                public static Msg InvertWheelHint => new Msg("panels.settings.controls.invertWheelHint", null);

                public static Msg Keys => new Msg("panels.settings.controls.keys", null);

                public static Msg OpenShortcuts => new Msg("panels.settings.controls.openShortcuts", null);

                /// <summary>
                /// Change, Swap, Cancel and RestoreOne are button texts without arguments. Their
                /// hint counterparts take the action or key text as a string.
                /// </summary>
                public static Msg Change => new Msg("panels.settings.controls.change", null);

                /// <summary>
                /// The action argument is a string, so an entry from the Actions class below has to
                /// be rendered to text before it can be passed here.
                /// </summary>
                public static Msg ChangeHint(string action) => new Msg("panels.settings.controls.changeHint", [new MsgArg("action", action)]);

                /// <summary>
                /// Recording is a fixed message with no argument. It does not include the keys
                /// captured so far.
                /// </summary>
                public static Msg Recording => new Msg("panels.settings.controls.recording", null);

                /// <summary>
                /// Arguments are stored in parameter order, keys first. Conflict("Ctrl+W", "Close
                /// tab") yields the pairs keys = "Ctrl+W" and action = "Close tab" under key
                /// "panels.settings.controls.conflict".
                /// </summary>
                public static Msg Conflict(string keys, string action) => new Msg("panels.settings.controls.conflict", [new MsgArg("keys", keys), new MsgArg("action", action)]);

                public static Msg Swap => new Msg("panels.settings.controls.swap", null);

                /// <summary>
                /// SwapHint takes only the other action's name, while Conflict above also takes the
                /// keys.
                /// </summary>
                public static Msg SwapHint(string action) => new Msg("panels.settings.controls.swapHint", [new MsgArg("action", action)]);

                public static Msg Cancel => new Msg("panels.settings.controls.cancel", null);

                /// <summary>
                /// Reserved, NeedsModifier and NeedsModifierMac each take the pressed keys as one
                /// preformatted string under the name "keys".
                /// </summary>
                public static Msg Reserved(string keys) => new Msg("panels.settings.controls.reserved", [new MsgArg("keys", keys)]);

                public static Msg NeedsModifier(string keys) => new Msg("panels.settings.controls.needsModifier", [new MsgArg("keys", keys)]);

                /// <summary>
                /// NeedsModifierMac is a separate key from NeedsModifier with the same argument.
                /// Selecting between the two happens in the caller, not here.
                /// </summary>
                public static Msg NeedsModifierMac(string keys) => new Msg("panels.settings.controls.needsModifierMac", [new MsgArg("keys", keys)]);

                public static Msg RestoreOne => new Msg("panels.settings.controls.restoreOne", null);

                /// <summary>
                /// RestoreOneHint shows the default binding as text. When there is no default
                /// binding, the parameterless RestoreOneUnbound key exists instead of passing an
                /// empty keys string.
                /// </summary>
                public static Msg RestoreOneHint(string keys) => new Msg("panels.settings.controls.restoreOneHint", [new MsgArg("keys", keys)]);

                public static Msg RestoreOneUnbound => new Msg("panels.settings.controls.restoreOneUnbound", null);

                /// <summary>
                /// Action names are parameterless messages under the prefix
                /// "panels.settings.controls.actions". Their C# names match the final key segment
                /// with the first letter capitalized, for example CloseTab and "closeTab".
                /// </summary>
                public static class Actions
                {
                    public static Msg CloseTab => new Msg("panels.settings.controls.actions.closeTab", null);

                    public static Msg ReopenClosed => new Msg("panels.settings.controls.actions.reopenClosed", null);

                    public static Msg CollapseAll => new Msg("panels.settings.controls.actions.collapseAll", null);

                    public static Msg NextTab => new Msg("panels.settings.controls.actions.nextTab", null);

                    public static Msg PreviousTab => new Msg("panels.settings.controls.actions.previousTab", null);

                    /// <summary>
                    /// MoveTabRight and MoveTabLeft here are key-binding action names. They are
                    /// distinct from Shortcuts.MoveTab, which has its own key.
                    /// </summary>
                    public static Msg MoveTabRight => new Msg("panels.settings.controls.actions.moveTabRight", null);

                    public static Msg MoveTabLeft => new Msg("panels.settings.controls.actions.moveTabLeft", null);

                    public static Msg RecentTab => new Msg("panels.settings.controls.actions.recentTab", null);

                    public static Msg RecentTabBack => new Msg("panels.settings.controls.actions.recentTabBack", null);

                    public static Msg TabMenu => new Msg("panels.settings.controls.actions.tabMenu", null);

                    public static Msg ToggleMaximize => new Msg("panels.settings.controls.actions.toggleMaximize", null);

                    public static Msg OpenPalette => new Msg("panels.settings.controls.actions.openPalette", null);

                    public static Msg OpenSettings => new Msg("panels.settings.controls.actions.openSettings", null);

                    public static Msg NextRegion => new Msg("panels.settings.controls.actions.nextRegion", null);

                    public static Msg PreviousRegion => new Msg("panels.settings.controls.actions.previousRegion", null);

                    public static Msg SendFeedback => new Msg("panels.settings.controls.actions.sendFeedback", null);

                    public static Msg ToggleFullscreen => new Msg("panels.settings.controls.actions.toggleFullscreen", null);

                    /// <summary>
                    /// Overview under Actions has the key
                    /// "panels.settings.controls.actions.overview". Like every name here, it is
                    /// tied to its key only by the literal.
                    /// </summary>
                    public static Msg Overview => new Msg("panels.settings.controls.actions.overview", null);

                    public static Msg FrameSelection => new Msg("panels.settings.controls.actions.frameSelection", null);

                    public static Msg ZoomIn => new Msg("panels.settings.controls.actions.zoomIn", null);

                    public static Msg ZoomOut => new Msg("panels.settings.controls.actions.zoomOut", null);

                    public static Msg OrbitLeft => new Msg("panels.settings.controls.actions.orbitLeft", null);

                    public static Msg OrbitRight => new Msg("panels.settings.controls.actions.orbitRight", null);

                    public static Msg OrbitUp => new Msg("panels.settings.controls.actions.orbitUp", null);

                    public static Msg OrbitDown => new Msg("panels.settings.controls.actions.orbitDown", null);

                    public static Msg PanForward => new Msg("panels.settings.controls.actions.panForward", null);

                    public static Msg PanBack => new Msg("panels.settings.controls.actions.panBack", null);

                    public static Msg PanLeft => new Msg("panels.settings.controls.actions.panLeft", null);

                    public static Msg PanRight => new Msg("panels.settings.controls.actions.panRight", null);

                    public static Msg LevelUp => new Msg("panels.settings.controls.actions.levelUp", null);

                    public static Msg TopDownView => new Msg("panels.settings.controls.actions.topDownView", null);

                    /// <summary>
                    /// CameraBack and CameraForward are separate keys from Shortcuts.MouseBack and
                    /// MouseForward, even though the names are similar.
                    /// </summary>
                    public static Msg CameraBack => new Msg("panels.settings.controls.actions.cameraBack", null);

                    public static Msg CameraForward => new Msg("panels.settings.controls.actions.cameraForward", null);

                    public static Msg FlyToSelection => new Msg("panels.settings.controls.actions.flyToSelection", null);

                    public static Msg OpenInNewTab => new Msg("panels.settings.controls.actions.openInNewTab", null);

                    public static Msg OpenInNewWindow => new Msg("panels.settings.controls.actions.openInNewWindow", null);
                }
            }

            public static class Notices
            {
                /// <summary>
                /// The notices section has both a parameterless Category heading and a Cell message
                /// whose category is a runtime string.
                /// </summary>
                public static Msg Title => new Msg("panels.settings.notices.title", null);

                public static Msg DoNotDisturb => new Msg("panels.settings.notices.doNotDisturb", null);

                public static Msg DoNotDisturbHint => new Msg("panels.settings.notices.doNotDisturbHint", null);

                public static Msg Matrix => new Msg("panels.settings.notices.matrix", null);

                /// <summary>
                /// Cell combines a row and a column name, both as strings in that order.
                /// Cell("Trade", "Toast") stores category = "Trade" then column = "Toast".
                /// </summary>
                public static Msg Cell(string category, string column) => new Msg("panels.settings.notices.cell", [new MsgArg("category", category), new MsgArg("column", column)]);

                public static Msg Category => new Msg("panels.settings.notices.category", null);

                public static Msg Toast => new Msg("panels.settings.notices.toast", null);

                /// <summary>
                /// Toast, Centre and Later are fixed column labels. Their text can be passed as the
                /// column argument of Cell once rendered.
                /// </summary>
                public static Msg Centre => new Msg("panels.settings.notices.centre", null);

                public static Msg Later => new Msg("panels.settings.notices.later", null);
            }

            public static class Privacy
            {
                public static Msg Title => new Msg("panels.settings.privacy.title", null);

                /// <summary>
                /// Every privacy message is parameterless. The install ID and build values
                /// themselves are not carried in these messages.
                /// </summary>
                public static Msg Send => new Msg("panels.settings.privacy.send", null);

                public static Msg Intro => new Msg("panels.settings.privacy.intro", null);

                public static Msg InstallId => new Msg("panels.settings.privacy.installId", null);

                public static Msg Build => new Msg("panels.settings.privacy.build", null);

                public static Msg Crash => new Msg("panels.settings.privacy.crash", null);

                public static Msg Performance => new Msg("panels.settings.privacy.performance", null);

                public static Msg When => new Msg("panels.settings.privacy.when", null);

                public static Msg Never => new Msg("panels.settings.privacy.never", null);

                public static Msg Off => new Msg("panels.settings.privacy.off", null);

                public static Msg Policy => new Msg("panels.settings.privacy.policy", null);
            }

            public static class Account
            {
                public static Msg Title => new Msg("panels.settings.account.title", null);

                /// <summary>
                /// The account email is not an argument of Email, Show or Hide. Only
                /// ChangeEmail.Waiting below takes an address.
                /// </summary>
                public static Msg Email => new Msg("panels.settings.account.email", null);

                public static Msg Show => new Msg("panels.settings.account.show", null);

                public static Msg Hide => new Msg("panels.settings.account.hide", null);

                public static Msg EmailHint => new Msg("panels.settings.account.emailHint", null);

                public static Msg SignOut => new Msg("panels.settings.account.signOut", null);

                public static Msg SignOutHint => new Msg("panels.settings.account.signOutHint", null);

                public static Msg Cancel => new Msg("panels.settings.account.cancel", null);

                public static Msg Code => new Msg("panels.settings.account.code", null);

                public static Msg CodeHint => new Msg("panels.settings.account.codeHint", null);

                public static Msg NeedsTwoFactor => new Msg("panels.settings.account.needsTwoFactor", null);

                /// <summary>
                /// The Password class sits inside Account, so its keys begin
                /// "panels.settings.account.password". The separate Deletion.Password property has
                /// its own key, "panels.settings.account.deletion.password".
                /// </summary>
                public static class Password
                {
                    public static Msg Title => new Msg("panels.settings.account.password.title", null);

                    public static Msg Hint => new Msg("panels.settings.account.password.hint", null);

                    public static Msg Open => new Msg("panels.settings.account.password.open", null);

                    public static Msg Current => new Msg("panels.settings.account.password.current", null);

                    public static Msg New => new Msg("panels.settings.account.password.new", null);

                    public static Msg Save => new Msg("panels.settings.account.password.save", null);

                    public static Msg Saved => new Msg("panels.settings.account.password.saved", null);
                }

                public static class ChangeEmail
                {
                    public static Msg Title => new Msg("panels.settings.account.changeEmail.title", null);

                    public static Msg Hint => new Msg("panels.settings.account.changeEmail.hint", null);

                    public static Msg Open => new Msg("panels.settings.account.changeEmail.open", null);

                    public static Msg New => new Msg("panels.settings.account.changeEmail.new", null);

                    public static Msg Send => new Msg("panels.settings.account.changeEmail.send", null);

                    /// <summary>
                    /// The address is stored as given under the name "email". An empty string is
                    /// passed through unchanged.
                    /// </summary>
                    public static Msg Waiting(string email) => new Msg("panels.settings.account.changeEmail.waiting", [new MsgArg("email", email)]);

                    public static Msg Code => new Msg("panels.settings.account.changeEmail.code", null);

                    public static Msg Confirm => new Msg("panels.settings.account.changeEmail.confirm", null);

                    public static Msg Another => new Msg("panels.settings.account.changeEmail.another", null);

                    public static Msg Sent => new Msg("panels.settings.account.changeEmail.sent", null);

                    public static Msg Changed => new Msg("panels.settings.account.changeEmail.changed", null);
                }

                /// <summary>
                /// TwoFactor has On and Off state labels plus TurnOn and TurnOff action labels. The
                /// four are independent keys.
                /// </summary>
                public static class TwoFactor
                {
                    public static Msg Title => new Msg("panels.settings.account.twoFactor.title", null);

                    public static Msg Hint => new Msg("panels.settings.account.twoFactor.hint", null);

                    public static Msg On => new Msg("panels.settings.account.twoFactor.on", null);

                    public static Msg Off => new Msg("panels.settings.account.twoFactor.off", null);

                    public static Msg TurnOn => new Msg("panels.settings.account.twoFactor.turnOn", null);

                    public static Msg TurnOff => new Msg("panels.settings.account.twoFactor.turnOff", null);

                    public static Msg StaffRequired => new Msg("panels.settings.account.twoFactor.staffRequired", null);

                    public static Msg Intro => new Msg("panels.settings.account.twoFactor.intro", null);

                    public static Msg OffIntro => new Msg("panels.settings.account.twoFactor.offIntro", null);

                    public static Msg TurnedOn => new Msg("panels.settings.account.twoFactor.turnedOn", null);

                    public static Msg TurnedOff => new Msg("panels.settings.account.twoFactor.turnedOff", null);
                }

                public static class Sessions
                {
                    public static Msg Title => new Msg("panels.settings.account.sessions.title", null);

                    public static Msg Hint => new Msg("panels.settings.account.sessions.hint", null);

                    /// <summary>
                    /// Three values in parameter order: agent as text, then at and last as
                    /// DateTimeOffset values that stay unformatted, so date and time formatting is
                    /// left to whatever renders the Msg.
                    /// </summary>
                    public static Msg Row(string agent, DateTimeOffset at, DateTimeOffset last) => new Msg("panels.settings.account.sessions.row", [new MsgArg("agent", agent), new MsgArg("at", at), new MsgArg("last", last)]);

                    /// <summary>
                    /// Unknown is its own key. Nothing in Row substitutes it when agent is empty.
                    /// </summary>
                    public static Msg Unknown => new Msg("panels.settings.account.sessions.unknown", null);

                    public static Msg Current => new Msg("panels.settings.account.sessions.current", null);

                    public static Msg End => new Msg("panels.settings.account.sessions.end", null);

                    public static Msg EndAll => new Msg("panels.settings.account.sessions.endAll", null);

                    public static Msg EndAllHint => new Msg("panels.settings.account.sessions.endAllHint", null);

                    public static Msg Ended => new Msg("panels.settings.account.sessions.ended", null);
                }

                /// <summary>
                /// The "what" entries are fixed lines with no arguments, so any counts of bases,
                /// orders or contracts are not part of them.
                /// </summary>
                public static class Deletion
                {
                    public static Msg Title => new Msg("panels.settings.account.deletion.title", null);

                    public static Msg Hint => new Msg("panels.settings.account.deletion.hint", null);

                    public static Msg Open => new Msg("panels.settings.account.deletion.open", null);

                    public static Msg What => new Msg("panels.settings.account.deletion.what", null);

                    public static Msg WhatCompany => new Msg("panels.settings.account.deletion.whatCompany", null);

                    public static Msg WhatBases => new Msg("panels.settings.account.deletion.whatBases", null);

                    public static Msg WhatOrders => new Msg("panels.settings.account.deletion.whatOrders", null);

                    public static Msg WhatContracts => new Msg("panels.settings.account.deletion.whatContracts", null);

                    public static Msg WhatPremium => new Msg("panels.settings.account.deletion.whatPremium", null);

                    public static Msg WhatData => new Msg("panels.settings.account.deletion.whatData", null);

                    public static Msg Password => new Msg("panels.settings.account.deletion.password", null);

                    /// <summary>
                    /// WordLabel and WordInvalid both name their argument "word" and take the same
                    /// string, so the caller supplies the confirmation word in both places.
                    /// </summary>
                    public static Msg WordLabel(string word) => new Msg("panels.settings.account.deletion.wordLabel", [new MsgArg("word", word)]);

                    public static Msg WordInvalid(string word) => new Msg("panels.settings.account.deletion.wordInvalid", [new MsgArg("word", word)]);

                    public static Msg Word => new Msg("panels.settings.account.deletion.word", null);

                    public static Msg Confirm => new Msg("panels.settings.account.deletion.confirm", null);

                    /// <summary>
                    /// Confirm and ConfirmOff are two keys. Which one is shown is decided outside
                    /// this file.
                    /// </summary>
                    public static Msg ConfirmOff => new Msg("panels.settings.account.deletion.confirmOff", null);

                    public static Msg Requested => new Msg("panels.settings.account.deletion.requested", null);

                    /// <summary>
                    /// The deadline travels as a DateTimeOffset under the name "at", keeping its
                    /// offset until rendering.
                    /// </summary>
                    public static Msg Pending(DateTimeOffset at) => new Msg("panels.settings.account.deletion.pending", [new MsgArg("at", at)]);

                    public static Msg Cancel => new Msg("panels.settings.account.deletion.cancel", null);

                    public static Msg Cancelled => new Msg("panels.settings.account.deletion.cancelled", null);
                }
            }

            public static class AboutGame
            {
                public static Msg Title => new Msg("panels.settings.aboutGame.title", null);

                public static Msg Version => new Msg("panels.settings.aboutGame.version", null);

                public static Msg Channel => new Msg("panels.settings.aboutGame.channel", null);

                public static Msg Built => new Msg("panels.settings.aboutGame.built", null);

                /// <summary>
                /// BuiltOn keeps the timestamp as a DateTimeOffset. BuiltUnknown is the separate
                /// parameterless key for when no timestamp is available.
                /// </summary>
                public static Msg BuiltOn(DateTimeOffset at) => new Msg("panels.settings.aboutGame.builtOn", [new MsgArg("at", at)]);

                public static Msg BuiltUnknown => new Msg("panels.settings.aboutGame.builtUnknown", null);

                public static Msg CopyVersion => new Msg("panels.settings.aboutGame.copyVersion", null);

                public static Msg CopiedVersion => new Msg("panels.settings.aboutGame.copiedVersion", null);

                public static Msg CopyDiagnostics => new Msg("panels.settings.aboutGame.copyDiagnostics", null);

                public static Msg CopiedDiagnostics => new Msg("panels.settings.aboutGame.copiedDiagnostics", null);

                /// <summary>
                /// The line count is typed as double, so DiagnosticsHint(40) stores 40.0 under the
                /// name "lines".
                /// </summary>
                public static Msg DiagnosticsHint(double lines) => new Msg("panels.settings.aboutGame.diagnosticsHint", [new MsgArg("lines", lines)]);

                /// <summary>
                /// The version is plain text, for example WhatsNew("1.4") stores version = "1.4".
                /// NoNews is a separate key with no argument.
                /// </summary>
                public static Msg WhatsNew(string version) => new Msg("panels.settings.aboutGame.whatsNew", [new MsgArg("version", version)]);

                public static Msg NoNews => new Msg("panels.settings.aboutGame.noNews", null);

                public static Msg Site => new Msg("panels.settings.aboutGame.site", null);

                public static Msg Privacy => new Msg("panels.settings.aboutGame.privacy", null);

                public static Msg Licences => new Msg("panels.settings.aboutGame.licences", null);

                public static Msg LicencesIntro => new Msg("panels.settings.aboutGame.licencesIntro", null);

                /// <summary>
                /// The pair is stored as name then licence, both strings. Licence("Example", "MIT")
                /// yields those two pairs in that order.
                /// </summary>
                public static Msg Licence(string name, string licence) => new Msg("panels.settings.aboutGame.licence", [new MsgArg("name", name), new MsgArg("licence", licence)]);

                public static Msg GodotParts => new Msg("panels.settings.aboutGame.godotParts", null);

                public static Msg Icons => new Msg("panels.settings.aboutGame.icons", null);

                public static Msg News => new Msg("panels.settings.aboutGame.news", null);

                public static Msg Roadmap => new Msg("panels.settings.aboutGame.roadmap", null);

                public static Msg Terms => new Msg("panels.settings.aboutGame.terms", null);
            }
        }

        /// <summary>
        /// Roadmap sits directly under Panels, so its keys start "panels.roadmap" and do not
        /// include "settings".
        /// </summary>
        public static class Roadmap
        {
            public static Msg Title => new Msg("panels.roadmap.title", null);

            public static Msg About => new Msg("panels.roadmap.about", null);

            /// <summary>
            /// Updated stores its time as a DateTimeOffset under the name "at", the same argument
            /// name used by Row, Pending and BuiltOn.
            /// </summary>
            public static Msg Updated(DateTimeOffset at) => new Msg("panels.roadmap.updated", [new MsgArg("at", at)]);

            /// <summary>
            /// Phase takes the code and the title as separate strings, in that order, and joins
            /// nothing itself.
            /// </summary>
            public static Msg Phase(string code, string title) => new Msg("panels.roadmap.phase", [new MsgArg("code", code), new MsgArg("title", title)]);

            /// <summary>
            /// status and area are strings. Messages from the Status and Area classes below would
            /// need rendering to text before being passed here.
            /// </summary>
            public static Msg ItemMeta(string status, string area) => new Msg("panels.roadmap.itemMeta", [new MsgArg("status", status), new MsgArg("area", area)]);

            /// <summary>
            /// ShowItems(3) stores count = 3.0. HideItems takes no count, so only the expand label
            /// carries the number.
            /// </summary>
            public static Msg ShowItems(double count) => new Msg("panels.roadmap.showItems", [new MsgArg("count", count)]);

            public static Msg HideItems => new Msg("panels.roadmap.hideItems", null);

            /// <summary>
            /// The empty and failed states each have their own title key. Retry is a separate
            /// parameterless label.
            /// </summary>
            public static Msg EmptyTitle => new Msg("panels.roadmap.emptyTitle", null);

            public static Msg EmptyBody => new Msg("panels.roadmap.emptyBody", null);

            public static Msg FailedTitle => new Msg("panels.roadmap.failedTitle", null);

            public static Msg Retry => new Msg("panels.roadmap.retry", null);

            /// <summary>
            /// Status values are fixed keys under "panels.roadmap.status". Nothing here maps
            /// roadmap data to them.
            /// </summary>
            public static class Status
            {
                public static Msg Done => new Msg("panels.roadmap.status.done", null);

                public static Msg InProgress => new Msg("panels.roadmap.status.inProgress", null);

                public static Msg Next => new Msg("panels.roadmap.status.next", null);

                public static Msg Planned => new Msg("panels.roadmap.status.planned", null);
            }

            /// <summary>
            /// Area names are fixed keys under "panels.roadmap.area". Other is just another key,
            /// and nothing here uses it as a fallback.
            /// </summary>
            public static class Area
            {
                public static Msg Platform => new Msg("panels.roadmap.area.platform", null);

                public static Msg Infra => new Msg("panels.roadmap.area.infra", null);

                public static Msg Players => new Msg("panels.roadmap.area.players", null);

                public static Msg Interface => new Msg("panels.roadmap.area.interface", null);

                public static Msg Community => new Msg("panels.roadmap.area.community", null);

                public static Msg Universe => new Msg("panels.roadmap.area.universe", null);

                public static Msg Economy => new Msg("panels.roadmap.area.economy", null);

                public static Msg Other => new Msg("panels.roadmap.area.other", null);
            }
        }
    }
}
