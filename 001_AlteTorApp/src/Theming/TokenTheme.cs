using System.Collections.Immutable;

namespace AlteTor.App.Theming;

/// <summary>
/// Each enum's first member is its zero value, so unset settings mean Default vision, Comfortable
/// density and Standard adjustment.
/// </summary>
public enum ColorVision { Default, ColorBlindSafe }
public enum Density { Comfortable, Compact }
public enum DensityAdjustment { Standard, Looser, Tighter }
/// <summary>The still stage sources a surface is checked over; Screen, Panel, Window and Plain name the
/// frame a gallery page sits in, which paints as the bare background.</summary>
public enum StageFrame { WhiteBlowOut, BrightStar, BattleFlash, DenseStarField, Screen, Panel, Window, Plain }
public enum SurfaceKind { Glass, Opaque }
public enum SurfaceLayer { DockZone, FloatingGroup, Hud, Plate }
public enum TextStyle { Display, Title, Heading, Body, Label, Mono, Caption }
public enum ContrastUse { Text, LargeText, UiPart }
