using System;
using System.Threading;
using Godot;
using AlteTor.Localization;

namespace AlteTor.Game.Shell;

/// <summary>
/// Ties a subscription to a node's time in the tree: subscribed when it enters, released when it
/// leaves, so nothing it listens to keeps a handle once it is gone.
/// </summary>
public static class NodeBindings
{
	/// <summary>
	/// Shared by every bound node and changed with Interlocked, so reads and writes from any thread
	/// stay whole.
	/// </summary>
	private static long _live;

	/// <summary>Subscriptions held right now, across every node bound through <see cref="Bind"/>.</summary>
	public static long LiveSubscriptions => Interlocked.Read(ref _live);

	public static void Bind(this Node owner, Action subscribe, Action unsubscribe)
	{
		ArgumentNullException.ThrowIfNull(owner);
		ArgumentNullException.ThrowIfNull(subscribe);
		ArgumentNullException.ThrowIfNull(unsubscribe);

		void Enter()
		{
			subscribe();
			// Counted only once subscribe has returned.
			Interlocked.Increment(ref _live);
		}

		owner.TreeEntered += Enter;
		// Every exit releases what the last entry took, so a node that re-enters the tree
		// subscribes again and the count stays balanced.
		owner.TreeExiting += () =>
		{
			unsubscribe();
			Interlocked.Decrement(ref _live);
		};
		// Already in the tree when attached: TreeEntered will not fire, so subscribe now.
		if (owner.IsInsideTree()) Enter();
	}

	/// <summary>
	/// Shows <paramref name="message"/> resolved against <paramref name="localizer"/>
	/// now, and again every time the locale changes for as long as the label stays in
	/// the tree, detaching the moment it leaves (see <see cref="Bind"/>).
	/// </summary>
	public static void BindText(this Label label, Localizer localizer, Func<Msg> message)
	{
		ArgumentNullException.ThrowIfNull(label);
		ArgumentNullException.ThrowIfNull(localizer);

		void Apply() => label.Text = localizer.Text(message());

		// Applied once now, so the text is set even before the label enters the tree.
		Apply();
		label.Bind(() => localizer.LocaleChanged += Apply, () => localizer.LocaleChanged -= Apply);
	}

	/// <summary>
	/// Resolved through <paramref name="shell"/> rather than a bare <see cref="Localizer"/>
	/// (see <see cref="ShellContext.Text"/>), re-resolved whenever the locale changes or a
	/// shortcut is rebound.
	/// </summary>
	public static void BindText(this Label label, ShellContext shell, Func<Msg> message)
	{
		ArgumentNullException.ThrowIfNull(label);
		ArgumentNullException.ThrowIfNull(shell);

		void Apply() => label.Text = shell.Text(message());

		Apply();
		// Both events are taken and released together, so neither outlives the label's stay in the
		// tree.
		label.Bind(
			() => { shell.Localizer.LocaleChanged += Apply; shell.Host.ShortcutsChanged += Apply; },
			() => { shell.Localizer.LocaleChanged -= Apply; shell.Host.ShortcutsChanged -= Apply; });
	}

	/// <summary>See <see cref="BindText(Label, Localizer, Func{Msg})"/>.</summary>
	public static void BindText(this Button button, Localizer localizer, Func<Msg> message)
	{
		ArgumentNullException.ThrowIfNull(button);
		ArgumentNullException.ThrowIfNull(localizer);

		void Apply() => button.Text = localizer.Text(message());

		Apply();
		button.Bind(() => localizer.LocaleChanged += Apply, () => localizer.LocaleChanged -= Apply);
	}
}
