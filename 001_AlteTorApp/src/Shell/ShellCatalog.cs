using System.Collections.Generic;
using AlteTor.Domain;

namespace AlteTor.App.Shell;

/// <summary>What a panel's icon shows.</summary>
public enum PanelIcon
{
    /// <summary>Asks for attention: action-needed, error, responses needing their thanks</summary>
    Attention,
    /// <summary>An ordered list of items</summary>
    List,
    /// <summary>Notifications</summary>
    Bell,
    /// <summary>The shortcuts reference</summary>
    Keyboard,
    /// <summary>Regions, bodies in orbit</summary>
    Planet,
    /// <summary>A single star</summary>
    Star,
    /// <summary>Settings</summary>
    Settings,
    /// <summary>Feedback</summary>
    Feedback,
    /// <summary>Can't be shown on this route</summary>
    Unavailable,
}

/// <summary>Where a shortcut may fire.</summary>
public enum ShortcutScope
{
    /// <summary>Whenever a shell window has the keyboard.</summary>
    Window,
    /// <summary>Only while the stage owns input — fullscreen or photo mode.</summary>
    Stage,
}

/// <summary>What an action does with the stage pointer.</summary>
public enum StageClickIntent
{
    /// <summary>No pointer action.</summary>
    None,
    /// <summary>Left-click: inspect whatever the point hits — an object, otherwise the empty-space reading.</summary>
    Inspect,
    /// <summary>Left-click when the point hits the thing already selected: deselect it. Otherwise the same inspect reading.</summary>
    Toggle,
    /// <summary>Left-click on empty sky: put the selection down.</summary>
    Clear,
    /// <summary>Right-click on an object: the acting menu.</summary>
    ObjectMenu,
    /// <summary>Right-click on empty sky: screen actions.</summary>
    StageMenu,
}

/// <summary>Actions through menus, the window buttons and shortcuts.</summary>
public enum ShellAction
{
    /// <summary>The only way to close a tab by keyboard: middle click is a mouse gesture.</summary>
    CloseTab,
    /// <summary>Reopens the most recently closed tab.</summary>
    ReopenClosed,
    /// <summary>Every tab back to its heading.</summary>
    CollapseAll,
    /// <summary>
    /// These move by position; RecentTab below walks the switcher order instead, one step per
    /// keydown.
    /// </summary>
    NextTab,
    PreviousTab,
    MoveTabRight,
    MoveTabLeft,
    /// <summary>Stage only; means nothing with the stage hidden.</summary>
    Overview,
    /// <summary>
    /// Camera moves come in opposing pairs: zoom in/out, orbit left/right and up/down, pan
    /// forward/back and left/right.
    /// </summary>
    FrameSelection,
    ZoomIn,
    ZoomOut,
    OrbitLeft,
    OrbitRight,
    OrbitUp,
    OrbitDown,
    PanForward,
    PanBack,
    PanLeft,
    PanRight,
    LevelUp,
    TopDownView,
    /// <summary>Steps backwards and forwards through what the stage was doing.</summary>
    CameraBack,
    CameraForward,
    /// <summary>Takes the stage to where the selection is now.</summary>
    FlyToSelection,
    /// <summary>Undoes one step: a drag, a panel, a maximized window, the stage overlay, photo mode, following, then the selection.</summary>
    Escape,
    OpenSettings,
    NextRegion,
    PreviousRegion,
    SendFeedback,
    /// <summary>Switcher on each press: the second tab, then the third… It follows each keydown, so it advances.</summary>
    RecentTab,
    /// <summary>The same switcher in the other direction.</summary>
    RecentTabBack,
    /// <summary>
    /// Fullscreen is one of the two modes, with photo mode, in which Stage-scoped shortcuts fire.
    /// </summary>
    ToggleFullscreen,
    /// <summary>Same menu the tab's three-dot button opens, for the open window's active tab.</summary>
    TabMenu,
    /// <summary>
    /// A maximized window is undone by Escape's RestoreMaximized step, which comes after any drag
    /// or panel.
    /// </summary>
    ToggleMaximize,
    /// <summary>The command palette.</summary>
    OpenPalette,
    MyFeedback,
    Help,
    Encyclopedia,
    RestoreLayout,
    SignOut,
    Quit,
    /// <summary>
    /// OpenInNewTab and OpenInNewWindow correspond to the palette's NewTab and NewWindow openings.
    /// </summary>
    MoveTabToNewWindow,
    NewStageWindow,
    OpenInNewTab,
    OpenInNewWindow,
}

/// <summary>Where a shortcut sits and what reserves it.</summary>
public enum ShortcutVerdict { Free, Same, Conflict, Reserved, NeedsModifier, Fixed }

/// <summary>The shortcuts settings section's groups.</summary>
public enum ShortcutGroup { Stage, Panels, General }
