/*
 * Maps a settings section name to the controls on that page that can be searched for, each pairing
 * a fixed identifier with the localized label the player reads. The record only carries data.
 * PaletteSettings.Of is a plain lookup over a fixed table and keeps no state between calls.
 */
using System.Collections.Generic;
using AlteTor.Localization;

namespace AlteTor.App.CommandPalette;

/// <summary>
/// A searchable control inside a settings page: the page opens, focused on the control.
/// </summary>
public sealed record SettingControl(string Name, Msg Label);

/// <summary>
/// The settings pages and what they are made of — the controls that are searchable.
/// </summary>
public static class PaletteSettings
{
    /// <summary>
    /// The match on section is exact and case-sensitive, so "General", a name with a trailing
    /// space, null and any unknown section all fall to the discard arm and return an empty list
    /// instead of throwing. The Name strings are fixed identifiers that do not change with the
    /// language, while Label is the Msg to resolve for display. Controls come back in the order
    /// they are written in each arm. A new settings page returns nothing here until it gets an arm
    /// of its own.
    /// </summary>
    public static IReadOnlyList<SettingControl> Of(string section) => section switch
    {
        "general" =>
        [
            new("Language", L.Locale.Label),
            new("Clock", L.Panels.Settings.Clock.Label),
            new("TimeZone", L.Panels.Settings.TimeZone.Label),
        ],
        "interface" =>
        [
            new("Scale", L.Panels.Settings.Interface.Scale),
            new("Density", L.Panels.Settings.Interface.Density),
            new("ReduceTransparency", L.Panels.Settings.Interface.ReduceTransparency),
        ],
        "accessibility" =>
        [
            new("ReducedMotion", L.Panels.Settings.Accessibility.ReducedMotion),
            new("ColorVision", L.Panels.Settings.Accessibility.ColorVision),
            new("Smoothing", L.Panels.Settings.Accessibility.Smoothing),
            new("MaximumSpeed", L.Panels.Settings.Accessibility.MaximumSpeed),
            new("FieldOfView", L.Panels.Settings.Accessibility.FieldOfView),
        ],
        "graphics" =>
        [
            new("Tier", L.Panels.Settings.Graphics.Tier),
            new("Vsync", L.Panels.Settings.Graphics.Vsync),
            new("FrameLimit", L.Panels.Settings.Graphics.FpsCap),
            new("PopOutStage", L.Panels.Settings.Graphics.PopOutStage),
        ],
        "controls" =>
        [
            new("Orbit", L.Panels.Settings.Controls.Orbit),
            new("Pan", L.Panels.Settings.Controls.Pan),
            new("Zoom", L.Panels.Settings.Controls.Zoom),
            new("InvertVertical", L.Panels.Settings.Controls.InvertVertical),
            new("InvertHorizontal", L.Panels.Settings.Controls.InvertHorizontal),
            new("InvertWheel", L.Panels.Settings.Controls.InvertWheel),
            new("OpenShortcuts", L.Panels.Settings.Controls.OpenShortcuts),
        ],
        "notices" =>
        [
            new("DoNotDisturb", L.Panels.Settings.Notices.DoNotDisturb),
            new("Matrix", L.Panels.Settings.Notices.Matrix),
        ],
        "privacy" => [new("Send", L.Panels.Settings.Privacy.Send)],
        "account" =>
        [
            new("Email", L.Panels.Settings.Account.Email),
            new("Password", L.Panels.Settings.Account.Password.Title),
            new("ChangeEmail", L.Panels.Settings.Account.ChangeEmail.Title),
            new("TwoFactor", L.Panels.Settings.Account.TwoFactor.Title),
            new("Sessions", L.Panels.Settings.Account.Sessions.Title),
        ],
        "about" =>
        [
            new("Copy", L.Panels.Settings.AboutGame.CopyVersion),
            new("Licences", L.Panels.Settings.AboutGame.Licences),
        ],
        _ => [],
    };
}
