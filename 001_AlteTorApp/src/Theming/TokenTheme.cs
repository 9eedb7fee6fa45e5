using System.Collections.Immutable;

namespace AlteTor.App.Theming;

/// <summary>
/// Each enum's first member is its zero value, so unset settings mean Default vision, Comfortable
/// density and Standard adjustment.
/// </summary>
public enum ColorVision { Default, ColorBlindSafe }
public enum Density { Comfortable, Compact }
public enum DensityAdjustment { Standard, Looser, Tighter }
public enum StageFrame { WhiteBlowOut, BrightStar, BattleFlash, DenseStarField }
public enum SurfaceKind { Glass, Opaque }
public enum SurfaceLayer { DockZone, FloatingGroup, Hud, Plate }
public enum TextStyle { Display, Title, Heading, Body, Label, Mono, Caption }
public enum ContrastUse { Text, LargeText, UiPart }
