using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
///     The windows of this process: which shell a window is, and who lives in
///     front of whom.
/// </summary>
public sealed class GameWindows {
	private readonly Dictionary<WindowId, StageShell> _shells = [];
	/// <summary>
	/// Most recently focused first; each id appears at most once.
	/// </summary>
	private readonly List<WindowId> _focus = [];
	/// <summary>
	/// Reused by every call, so a list from FrontToBack is overwritten by the next one.
	/// </summary>
	private readonly List<StageShell> _order = [];

	private static readonly bool[] KeptInFrontFirst = [true, false];

	public IEnumerable<StageShell> All => _shells.Values;

	public StageShell Shell(WindowId id) {
		return _shells.GetValueOrDefault(id);
	}

	public Window WindowOf(WindowId id) {
		return _shells.TryGetValue(id, out var shell) && shell.IsInsideTree() ? shell.GetWindow() : null;
	}

	/// <summary>
	///     Who is in front of whom among the visible windows: those kept in front
	///     first, so a window that is simply focused cannot outrank one that is
	///     always on top, then by recency within each layer.
	/// </summary>
	public IReadOnlyList<StageShell> FrontToBack() {
		_order.Clear();

		foreach (var kept in KeptInFrontFirst) {
			foreach (var id in _focus) {
				// A window in neither state is skipped; so are hidden ones and ids without a
				// shell.
				if (!_shells.TryGetValue(id, out var shell) || shell.Window.KeepInFront != kept ||
				    !shell.IsVisibleInTree() || !shell.GetWindow().Visible) {
					continue;
				}

				_order.Add(shell);
			}
		}

		return _order;
	}

	public StageShell Front() {
		foreach (var kept in KeptInFrontFirst) {
			foreach (var id in _focus) {
				if (_shells.TryGetValue(id, out var shell) && shell.Window.KeepInFront == kept &&
				    shell.IsVisibleInTree() && shell.GetWindow().Visible) {
					return shell;
				}
			}
		}

		// May still be hidden, or null if the main shell was never added.
		return Shell(WindowId.Main);
	}

	public void Focused(WindowId id) {
		// An unknown id is still put in front.
		_focus.Remove(id);
		_focus.Insert(0, id);
	}

	public void Add(StageShell shell) {
		ArgumentNullException.ThrowIfNull(shell);

		_shells[shell.Window.Id] = shell;

		// Re-adding an id keeps its place in the focus order.
		if (!_focus.Contains(shell.Window.Id)) {
			_focus.Insert(0, shell.Window.Id);
		}
	}

	public void Remove(StageShell shell) {
		ArgumentNullException.ThrowIfNull(shell);

		// A stale shell whose id now maps to a newer one leaves that newer one in place.
		if (_shells.TryGetValue(shell.Window.Id, out var held) && ReferenceEquals(held, shell)) {
			_shells.Remove(shell.Window.Id);
			_focus.Remove(shell.Window.Id);
		}
	}
}
