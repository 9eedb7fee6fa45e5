using AlteTor.App;
using AlteTor.App.Entry;
using AlteTor.App.Feedback;
using AlteTor.App.Harness;
using AlteTor.App.Notifications;
using AlteTor.Api.Feedback;
using AlteTor.Contracts.Realtime;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Realtime;
using AlteTor.Stage.Placeholder;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>
/// Renders a short tour of the stage against the real rendering device and writes
/// each frame to an absolute folder.
///
/// <para>
/// <c>--headless</c> draws nothing, so it cannot be used here: a screenshot needs a
/// window and the real device the game will run with. <see cref="Folder"/> names
/// the folder. With a golden folder set, each shot is compared against its golden
/// image instead.
/// </para>
///
/// <para>
/// The whole script is built at once, when the workspace is reached.
/// <see cref="Until"/> marks a step that holds until its condition comes true, for
/// anything that happens between frames.
/// </para>
/// </summary>
public partial class Screenshots : Node
{
    public string Folder { get; init; } = "";

    /// <summary>
    /// Each step runs Act when it starts, then waits Wait seconds of frame time; a non-null Name
    /// writes a frame after the wait, and a null Name moves on without writing.
    /// </summary>
    private readonly List<(string? Name, double Wait, Action Act)> _script = [];
    /// <summary>
    /// -1 until Start queues the first step. Failures push it to _script.Count so no further step
    /// runs.
    /// </summary>
    private int _index = -1;
    private string _folder = "";

    public override void _Ready()
    {
        _host = AppHost.Of(this);
        if (DisplayServer.GetName() == "headless")
        {
            GD.PushError("[screenshot] headless runs draw nothing: run with a window");
            _host.Quit(1);
            return;
        }

        _folder = Path.GetFullPath(Folder);
        Directory.CreateDirectory(_folder);

        // A golden run notes the renderer its shots are made with.
        if (_host.Options.GoldenFolder is not null)
        {
            // This must come after CreateDirectory, since it writes into the folder.
            GoldenImages.WriteRenderer(_folder);
        }
    }

    public override void _Process(double delta)
    {
        if (!_started)
        {
            // The script is built only once the workspace is first reached, so the shell and
            // stage it looks up already exist.
            if (_host.Entry.Screen.Value == EntryScreen.SignedIn)
            {
                _started = true;
                Start();
            }

            return;
        }

        // Covers both the time before the script is built and the end of the run, including a run
        // stopped by a failure.
        if (_index < 0 || _index >= _script.Count)
        {
            return;
        }

        // A step marked `Until` holds still until its condition comes true,
        // for whatever happens between frames.
        if (_until is not null)
        {
            if (!_until())
            {
                _waited += delta;
                // Each Until has its own budget of UntilPatience seconds (15), summed from frame
                // deltas. Until resets it to 0.
                if (_waited > UntilPatience)
                {
                    GD.PushError($"[screenshot] step {_index} waited {UntilPatience} s in vain");
                    _host.Quit(1);
                    // This keeps the step from running again on later frames while the quit takes
                    // effect.
                    _index = _script.Count;
                }

                return;
            }

            // Until steps carry a wait of 0, so the frame the condition comes true also moves on
            // to the next step.
            _until = null;
        }

        // Counted from when the step's action ran, so a shot shows the state that action left
        // after Wait seconds.
        _wait -= delta;
        if (_wait > 0)
        {
            return;
        }

        var (name, _, _) = _script[_index];
        if (name is not null && !Write(name))
        {
            // A failed write has already quit with code 1 and moved the index past the end. Next
            // would quit again without that code.
            return;
        }

        Next();
    }

    /// <summary>Marks the step that follows: it waits until the condition comes true.</summary>
    private void Until(Func<bool> condition)
        => _script.Add((null, 0, () => { _waited = 0; _until = condition; }));

    private const double UntilPatience = 15;
    private AppHost _host = null!;
    private StageShell _shell = null!;
    private double _wait;
    private int _written;
    private bool _started;
    private Func<bool>? _until;
    private double _waited;

    // The stage is held still before anything is written.
    private void Start()
    {
        var shell = GetTree().Root.GetNode<Main>("Main").Shell;
        _shell = shell;
        var stage = shell.Stage;
        stage.HoldStill();

        var home = new StageObject(stage.StarSystem.HomeBody, -1);
        // If the system has no gas giant, the "giant" steps select and frame the home body
        // instead. The loop takes the first gas giant by index.
        var giant = home;
        for (var i = 0; i < stage.StarSystem.Bodies.Count; i++)
        {
            if (stage.StarSystem.Bodies[i].Kind == BodyKind.GasGiant)
            {
                giant = new StageObject(i, -1);
                break;
            }
        }

        var layout = _shell.Layout;

        // A run without the 3D stage marks its frames as flat.
        var flat = _host.Options.NoStage;
        // The suffix keeps flat captures from sharing a file or golden image with the 3D ones. The
        // galaxy steps run only on the 3D stage and so are not suffixed.
        string Frame(string name) => flat ? name + "-flat" : name;

        // Switches the language.
        void SetLocale(string locale) => _host.Localizer.SetLocale(locale);

        // First launch: the notice that stands before the stage.
        _script.Add((null, 0.2, () => SetLocale("pt-BR")));
        _script.Add((null, 0.1, () => _shell.FirstRun.Open()));
        _script.Add((Frame("first-run"), 1.2, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => _shell.FirstRun.Continue()));
        _script.Add((Frame("stage"), 1.2, () => stage.RequestRender()));

        // The palette over the stage, opened and typed before the frame.
        _script.Add((null, 0.1, () =>
        {
            _shell.Palette.Open();
            var palette = _shell.Palette.Popup;
            if (palette is not null)
            {
                // A caret frozen where it is drawn, so no capture of this scene
                // depends on which instant it lands on.
                palette.Field.CaretBlink = false;
                palette.Type("aba");
            }
        }));
        _script.Add((Frame("palette"), 1.2, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => OpenTheCentre(layout)));
        _script.Add((Frame("notifications"), 1.2, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => CloseTheCentre(layout)));

        // The whole system, with the gas giant selected.
        _script.Add((null, 0.1, () =>
        {
            stage.Select(giant);
            _shell.Context.Inspect(giant, LinkGroup.None);
            stage.Overview();
        }));
        _script.Add((Frame("system"), 2.4, () => stage.RequestRender()));

        // The galaxy levels exist only on the 3D stage.
        if (!flat)
        {
            _script.Add((null, 0.1, () => layout.ToggleCollapseAll()));
            // Captured with every panel collapsed. The next step toggles them back before leaving
            // for the galaxy.
            _script.Add(("watching", 0.8, () => stage.RequestRender()));
            _script.Add((null, 0.1, () =>
            {
                layout.ToggleCollapseAll();
                stage.GalaxyOverview();
            }));
            _script.Add(("galaxy", 3, () => stage.RequestRender()));
            _script.Add((null, 0.1, () => stage.Neighbourhood()));
            _script.Add(("galaxy-field", 3, () => stage.RequestRender()));
            _script.Add((null, 0.1, () => stage.Rig.FlyTo(stage.StarSystem.StarRadiusM, 4.541150626838784e19, 0)));
            _script.Add(("galaxy-clouds", 3, () => stage.RequestRender()));
            _script.Add((null, 0.1, () => { stage.Neighbourhood(); stage.ToggleTopDown(); }));
            _script.Add(("galaxy-top-down", 3, () => stage.RequestRender()));
            // Top-down is toggled off again so later shots use the normal view.
            _script.Add((null, 0.1, () => stage.ToggleTopDown()));
        }

        // Back home, in English and then in the pseudo-locale, which is longer
        // than any real language.
        _script.Add((null, 0.1, () =>
        {
            stage.Select(null);
            stage.FlyTo(home);
            SetLocale("en");
        }));
        // Scene names repeat across the tour. Write adds the locale and scale, so these become
        // distinct files, e.g. "stage-en-100" here and "stage-en-XA-100" next.
        _script.Add((Frame("stage"), 2.4, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => SetLocale("en-XA")));
        _script.Add((Frame("stage"), 1.2, () => stage.RequestRender()));

        // The first-run notice in the pseudo-locale, to make sure the longest
        // labels still fit.
        _script.Add((null, 0.1, () => _shell.FirstRun.Open()));
        _script.Add((Frame("first-run"), 1.2, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => _shell.FirstRun.Continue()));

        // The gas giant framed with its moons.
        if (!flat)
        {
            // The local function Frame(string) hides this method, so `this.` is needed to reach
            // it.
            _script.Add((null, 0.1, () => { SetLocale("pt-BR"); stage.Select(giant); _shell.Context.Inspect(giant, LinkGroup.None); this.Frame(stage.AddressOf(giant), GiantWithMoons); }));
            _script.Add(("giant", 1.2, () => stage.RequestRender()));
        }

        // The feedback form, once it has finished preparing and holds a snapshot.
        var form = _host.Feedback.Service.Form;
        _script.Add((null, 0.1, () => { SetLocale("pt-BR"); stage.Select(null); _shell.Context.OpenFeedback(); }));
        // Capturing before preparation ends and a snapshot exists would show the form mid-load.
        Until(() => form.Preparing.Value.Count == 0 && form.Snapshot.Value is not null);
        // Focus is released so no control is captured in its focused state.
        _script.Add((null, 0.1, () => GetViewport().GuiReleaseFocus()));
        _script.Add((Frame("feedback"), 1.2, () => stage.RequestRender()));

        // The player's own feedback, with the latest item open.
        _script.Add((null, 0.1, () =>
        {
            var open = layout.FindOpen(FeedbackAddresses.Form);
            if (open is not null)
            {
                layout.Close(open.Id, true);
            }

            form.Discard();
            _shell.Context.Workspace.Open(FeedbackAddresses.Mine);
        }));
        // The item list is read only after it has loaded. The next step opens its last item, so at
        // least one must exist by then.
        Until(() => _host.Feedback.Service.Mine.View.Value.Load == MineLoad.Ready);
        _script.Add((null, 0.1, () =>
        {
            var workspace = _shell.Context.Workspace;
            var items = _host.Feedback.Service.Mine.View.Value.Items;
            workspace.Open(FeedbackAddresses.Of(items[^1].Id));
        }));
        _script.Add((null, 0.1, () => GetViewport().GuiReleaseFocus()));
        _script.Add((Frame("my-feedback"), 1.2, () => stage.RequestRender()));

        // Every feedback panel closed again, then signed out to the menu.
        _script.Add((null, 0.1, () =>
        {
            // The list panel is prepended so it closes along with every item panel. Panels that
            // are not open are skipped.
            foreach (var address in _host.Feedback.Service.Mine.View.Value.Items
                .Select(item => FeedbackAddresses.Of(item.Id))
                .Prepend(FeedbackAddresses.Mine))
            {
                var open = layout.FindOpen(address);
                if (open is not null)
                {
                    layout.Close(open.Id, true);
                }
            }
        }));
        _script.Add((null, 0.1, () => { SetLocale("pt-BR"); stage.Select(null); _host.Online.Session.LogoutAsync(); }));
        // Signing out completes between frames, so this holds until the menu is both current and
        // shown.
        Until(() => _host.Entry.Screen.Value == EntryScreen.SignIn && _shell.Entry.Visible);

        _script.Add((null, 0.1, () => GetViewport().GuiReleaseFocus()));
        _script.Add((Frame("sign-in"), 1.2, () => stage.RequestRender()));

        _script.Add((null, 0.1, () => _shell.Entry.OpenFeedback()));
        Until(() => form.Preparing.Value.Count == 0 && form.Snapshot.Value is not null);
        _script.Add((null, 0.1, () => GetViewport().GuiReleaseFocus()));
        _script.Add((Frame("sign-in-feedback"), 1.2, () => stage.RequestRender()));

        // The register screen, in both languages.
        _script.Add((null, 0.1, () => { _shell.Entry.FeedbackDialog?.Close(); form.Discard(); }));
        _script.Add((null, 0.1, () => _host.Entry.Show(EntryScreen.Register)));
        _script.Add((null, 0.1, () => GetViewport().GuiReleaseFocus()));
        _script.Add((Frame("register"), 1.2, () => stage.RequestRender()));
        _script.Add((null, 0.1, () => SetLocale("en-XA")));
        _script.Add((Frame("register"), 1.2, () => stage.RequestRender()));

        // Step 0 runs in this same frame.
        Next();
    }

    /// <summary>Raises a handful of notifications and opens the notification centre.</summary>
    private void OpenTheCentre(WindowLayout layout)
    {
        // The palette left open by the earlier step is closed before the centre opens.
        _shell.Palette.Close();
        var now = _host.ServerTime.GetUtcNow();
        var sources = new NotificationSources(_host.Notices, _host.ServerTime);
        // Times are taken from server time: the update is 2 hours old and the enforced update is
        // 26 hours ahead.
        sources.FeedbackUpdated(new FeedbackUpdatedPayload
        {
            Id = "screenshot",
            Status = AlteTor.Contracts.Realtime.FeedbackStatus.Closed,
            UpdatedAt = now - TimeSpan.FromHours(2),
        });
        sources.UpdateScheduled(new ClientUpdateScheduledPayload
        {
            Version = "0.4.0",
            EnforceAt = now + TimeSpan.FromHours(26),
            ServerTime = now,
        });
        // Reconnecting and then Connected, followed by Reconnected, gives the centre connection
        // notices as well.
        sources.ConnectionChanged(RealtimeStatus.Reconnecting);
        sources.ConnectionChanged(RealtimeStatus.Connected);
        sources.Reconnected();
        layout.Open(PanelAddress.Create("notifications"));
    }

    /// <summary>Closes the notification centre and clears what it held.</summary>
    private void CloseTheCentre(WindowLayout layout)
    {
        var open = layout.FindOpen(PanelAddress.Create("notifications"));
        if (open is not null)
        {
            layout.Close(open.Id, false);
        }

        // Notices and toasts are cleared so they do not appear in later frames.
        _host.Notices.Centre.Clear();
        _shell.Toasts.Clear();
    }

    // Points the stage at a panel address with a set camera, the way the launch
    // switches would.
    private void Frame(PanelAddress address, StageCameraView camera)
    {
        var options = LaunchOptions.Defaults with
        {
            Stage = address,
            StageCamera = camera,
        };
        foreach (var problem in LaunchSwitches.Apply(_shell, options))
        {
            GD.PushError($"[screenshot] {problem}");
        }
    }

    private bool Write(string scene)
    {
        // The image is disposed after the write, whether it succeeded or failed.
        using var image = GetViewport().GetTexture().GetImage();
        // Invariant culture keeps the file name independent of the game's locale. Without a scale
        // set, 100 is used, e.g. "register-pt-BR-100".
        var name = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{scene}-{_host.Localizer.Locale}-{_host.Options.ScalePercent ?? 100}");
        try
        {
            var file = _host.Options.GoldenFolder is {} golden
                ? Path.Combine(_folder, Record(image, name, golden))
                : Save(image, name);
            // Counts shots in both modes, saved or recorded against a golden image.
            _written++;
            GD.Print($"[screenshot] {file} ({image.GetWidth()}x{image.GetHeight()}, stage {_shell.Stage.Rate}, 3D scale {_shell.Stage.Scale3D:0.00})");
            return true;
        }
        catch (IOException error)
        {
            GD.PushError($"[screenshot] {error.Message}");
            _host.Quit(1);
            _index = _script.Count;
            return false;
        }
    }

    /// <summary>Writes one shot, and returns the path it was written to.</summary>
    private string Save(Image image, string name)
    {
        var file = Path.Combine(_folder, name + ".png");
        var error = image.SavePng(file);
        if (error is not Error.Ok)
        {
            // This is turned into an IOException so Write's single catch handles both modes.
            throw new IOException($"could not write {file}: {error}");
        }

        return file;
    }

    /// <summary>
    /// Compares one shot against its golden image, and returns the file the
    /// capture was written to.
    /// </summary>
    private string Record(Image image, string name, string golden)
    {
        var result = GoldenImages.Record(image, name, golden, _folder);
        GD.Print($"[golden] {result.Name}: {result.Status}");
        return result.CaptureFile;
    }

    private void Next()
    {
        _index++;
        if (_index >= _script.Count)
        {
            GD.Print($"[screenshot] {_written} written to {_folder}");
            _host.Quit(0);
            return;
        }

        var (_, wait, act) = _script[_index];
        act();
        // The wait is set after the action, so an action that sets _until also holds the step.
        _wait = wait;
    }

    // The camera for the gas giant's shot.
    private static readonly StageCameraView GiantWithMoons = new StageCameraView(30, 25, 65);
}
