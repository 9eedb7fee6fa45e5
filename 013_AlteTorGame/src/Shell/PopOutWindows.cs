using System.Collections.Generic;

using AlteTor.Workspace;

using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// The windows workspace tabs popped out onto their own monitors: one for
/// every window the <see cref="WorkspaceModel"/> opens beside the main one, all of
/// them hidden while the main window is covered.
/// </summary>
public partial class PopOutWindows : Node
{
    private readonly Dictionary<WindowId, PopOutWindow> _windows = [];
    private AppHost? _host;
    private StageShell? _main;
    private bool _covered;

    /// <summary>
    /// The live pop-outs, by window id, for the bindings that need one window's
    /// stage (its <see cref="StageShell"/>) rather than all of them.
    /// </summary>
    public IReadOnlyDictionary<WindowId, PopOutWindow> Windows => _windows;

    /// <summary>Wires the host and the main window in; the model's signals after.</summary>
    public void Build(AppHost host, StageShell main)
    {
        _host = host;
        _main = main;
        Name = "PopOutWindows";
        var workspace = host.Workspace;
        // The unbinding must mirror the binding handler for handler, or the model keeps delegates
        // to this freed node.
        NodeBindings.Bind(this,
            () =>
            {
                workspace.WindowOpened += Open;
                workspace.WindowClosed += Close;
                workspace.WindowActivated += Activate;
                workspace.WindowSettingsChanged += Apply;
                GetTree().Root.FocusEntered += OnMainFocused;
            },
            () =>
            {
                workspace.WindowOpened -= Open;
                workspace.WindowClosed -= Close;
                workspace.WindowActivated -= Activate;
                workspace.WindowSettingsChanged -= Apply;
                GetTree().Root.FocusEntered -= OnMainFocused;
            });
    }

    /// <summary>The pop-out behind a window id, or <c>null</c> (the main shell, or closed).</summary>
    public PopOutWindow? Of(WindowId id) => _windows.GetValueOrDefault(id);

    public override void _Process(double delta)
    {
        // Polled every frame, but visibility is only touched when the covered state changes.
        var covered = _main!.Covered;
        if (covered == _covered)
            return;

        _covered = covered;
        foreach (var window in _windows.Values)
            window.Visible = !covered;
    }

    private void Open(WorkspaceWindow model)
    {
        var window = new PopOutWindow();
        window.Build(_host!, model);
        // A pop-out opened while the main window is covered starts hidden, because the per-frame
        // check only acts on a change and would not hide it.
        window.Visible = !_covered;
        _windows[model.Id] = window;
        AddChild(window);
    }

    private void Close(WorkspaceWindow model)
    {
        // Closing an id with no pop-out, such as the main window or one already closed, does
        // nothing.
        if (_windows.Remove(model.Id, out var window))
            window.QueueFree();
    }

    private void Activate(WorkspaceWindow model)
    {
        if (model.IsMain)
        {
            var root = GetTree().Root;
            // Focus is grabbed only when the root does not already have it, so a repeated
            // activation does not refocus.
            if (!root.HasFocus())
                root.GrabFocus();
        }
        else if (_windows.TryGetValue(model.Id, out var window) && !window.HasFocus())
            window.BringToFront();
    }

    /// <summary>
    /// Settings changes for the main window or a closed window are dropped, because Of returns null
    /// for them.
    /// </summary>
    private void Apply(WorkspaceWindow model) => Of(model.Id)?.ApplySettings();

    /// <summary>
    /// The main window gained focus: the host and the model's notion of the active
    /// window follow it.
    /// </summary>
    private void OnMainFocused()
    {
        // The host's window tracker is updated first, then the model's active window.
        _host!.Windows.Focused(WindowId.Main);
        _host.Workspace.FocusWindow(WindowId.Main);
    }
}
