using System.Globalization;
using AlteTor.App;
using AlteTor.Game.Identity;
using AlteTor.Game.Shell.Admin;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

public partial class PopOutWindow : Window
{
	private double _osScale = 1;
	private AppHost _host = null!;
	private double _screenCheckAt;
	private bool _reported;
	private Window.ModeEnum _mode;

	public WorkspaceWindow Model { get; private set; } = null!;
	public StageShell Shell { get; private set; } = null!;
	public AdminBand Band { get; private set; } = null!;

	public void Build(AppHost host, WorkspaceWindow model)
	{
		ArgumentNullException.ThrowIfNull(host);
		ArgumentNullException.ThrowIfNull(model);
		_host = host;
		Model = model;

		Name = $"PopOut {model.Id}";
		Title = AppIdentity.WindowTitle(BuildChannel.Production);
		WrapControls = false;

		ScreenRect bounds = model.Bounds;
		Position = new Vector2I(bounds.X, bounds.Y);
		// A zero or negative saved size still yields at least a 1x1 window.
		Size = new Vector2I(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
		Mode = WindowSetup.ModeOf(model.Mode);

		// The pop-out can appear on any monitor; it starts from that monitor's
		// OS scale. In headless mode there is no device pixel ratio.
		int screen = Mathf.Max(0, DisplayServer.GetScreenFromRect(new Rect2(Position, Size)));
		// Screenshot runs and headless use a fixed OS scale of 1, so output does not depend on the
		// monitor.
		_osScale = host.Options.ScreenshotFolder == null && DisplayServer.GetName() != "headless"
			? UiScale.OsScale(DisplayServer.GetName(),
				DisplayServer.ScreenGetScale(screen), DisplayServer.ScreenGetDpi(screen))
			: 1;
		ApplyScale();
		Theme = host.GetTree().Root.Theme;

		Shell = new StageShell();
		Shell.Build(host, model);
		AddChild(Shell);

		Band = new AdminBand();
		Band.Build(host, Shell);
		AddChild(Band);

		if (host.Options.NoStage)
		{
			Shell.ShowFlatBackground();
		}

		// Stage state is kept before the workspace closes the window, while the shell still
		// exists.
		CloseRequested += () =>
		{
			Shell.KeepStageStates();
			host.Workspace.CloseWindow(model.Id);
		};
		FocusEntered += OnFocusEntered;
		SizeChanged += ReportBounds;
		VisibilityChanged += () =>
		{
			if (Visible)
			{
				// Deferred, so it runs after the visibility change completes; ApplyNative returns
				// early while hidden or outside the tree.
				Callable.From(ApplyNative).CallDeferred();
			}
		};
		NodeBindings.Bind(
			this,
			() => host.ThemeChanged += OnThemeChanged,
			() => host.ThemeChanged -= OnThemeChanged);
		// Re-apply vsync when the settings change.
		NodeBindings.Bind(
			this,
			() => host.SettingsChanged += ApplyVsync,
			() => host.SettingsChanged -= ApplyVsync);
	}

	public override void _Ready()
	{
		// Seeded with the current mode so _Process reacts only to later changes.
		_mode = Mode;
		ApplyNative();
		Shell.ApplyWindowSettings();
		GrabFocus();
	}

	public void ApplySettings()
	{
		KeepInFront();
		Shell.ApplyWindowSettings();
	}

	public void SetFullscreen(bool fullscreen, Window.ModeEnum restore)
	{
		if (fullscreen)
		{
			// Topmost is cleared before going fullscreen, matching KeepInFront, which never keeps
			// a fullscreen window in front.
			NativeWindows.KeepInFront(this, _host.GetTree().Root, keepInFront: false);
			Mode = Window.ModeEnum.Fullscreen;
			return;
		}

		Mode = restore;
	}

	public void BringToFront()
	{
		// Only a minimized window changes mode; fullscreen and maximized are kept.
		if (Mode == Window.ModeEnum.Minimized)
		{
			Mode = Window.ModeEnum.Windowed;
		}

		GrabFocus();
	}

	public override void _Process(double delta)
	{
		if (!_reported)
		{
			// Bounds are reported once on the first frame, even if the window never moves or
			// resizes.
			_reported = true;
			ReportBounds();
		}

		// The mode can change some other way than through this window - e.g.
		// the operating system's window menu. Reapply the native state whenever
		// the mode changes.
		if (Mode != _mode)
		{
			_mode = Mode;
			ApplyNative();
		}

		// Pick up movement to another monitor and the per-monitor OS scale.
		FollowScreen();
	}

	// The native state of the window: taskbar entry, stacking, vsync and icon.
	// Applied only while the window is visible and in the tree.
	private void ApplyNative()
	{
		if (!Visible || !IsInsideTree())
		{
			return;
		}
		NativeWindows.ShowInTaskbar(this);
		KeepInFront();
		ApplyVsync();
		string? iconError = AppIcon.Apply(this, BuildChannel.Production, _host.Bootstrapper.Launch);
		if (iconError != null)
		{
			_host.Log.Warning("window", $"Pop-out {Model.Id}: {iconError}.");
		}
	}

	private void ApplyVsync()
	{
		long windowId = GetWindowId();
		if (!Visible || windowId == DisplayServer.InvalidWindowId || DisplayServer.GetName() == "headless")
		{
			return;
		}

		DisplayServer.WindowSetVsyncMode(
			_host.Settings.Vsync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled,
			(int)windowId);
	}

	// Not kept in front while fullscreen.
	private void KeepInFront()
	{
		NativeWindows.KeepInFront(
			this,
			_host.GetTree().Root,
			Model.KeepInFront && Mode != Window.ModeEnum.Fullscreen);
	}

	private void FollowScreen()
	{
		if (_host.UiClock.Seconds < _screenCheckAt || _host.Options.ScreenshotFolder != null)
		{
			return;
		}

		// Checks run at most every 0.25 seconds of UI clock time.
		_screenCheckAt = _host.UiClock.Seconds + 0.25;
		ReportBounds();

		int screen = CurrentScreen;
		double osScale = WindowSetup.OsScale(this);
		// The tolerance ignores floating-point noise so the scale is not reapplied every check.
		if (Math.Abs(osScale - _osScale) < 1e-6)
		{
			return;
		}

		_osScale = osScale;
		ApplyScale();
		_host.Log.Info("window",
			string.Create(CultureInfo.InvariantCulture,
				$"Pop-out {Model.Id} moved to screen {screen}: scale {ContentScaleFactor:0.##}."));
	}

	// The content scale combines the monitor's OS scale with the UI scale; the
	// minimum size follows it.
	private void ApplyScale()
	{
		float scale = (float)UiScale.ContentScale(_osScale, _host.ThemeOptions.Scale);
		ContentScaleFactor = scale;
		LogicalSize minimum = Model.Layout.Rules.MinimumPopOut;
		// The minimum is in logical units; for example, 400x300 at scale 1.5 gives 600x450.
		MinSize = new Vector2I(Mathf.RoundToInt(minimum.Width * scale), Mathf.RoundToInt(minimum.Height * scale));
	}

	private void OnThemeChanged()
	{
		// This window shares the main window's theme resource.
		Theme = _host.GetTree().Root.Theme;
		ApplyScale();
	}

	private void OnFocusEntered()
	{
		_host.Windows.Focused(Model.Id);
		_host.Workspace.FocusWindow(Model.Id);
	}

	private void ReportBounds()
	{
		(ScreenRect? place, WindowMode mode)? reported = WindowSetup.PlaceOf(this);
		// A null result reports nothing to the workspace.
		if (reported != null)
		{
			(ScreenRect? bounds, WindowMode mode) = reported.Value;
			// Without a position the saved bounds are sent again, so the mode is still recorded.
			_host.Workspace.SetBounds(Model.Id, bounds ?? Model.Bounds, mode);
		}
	}
}
