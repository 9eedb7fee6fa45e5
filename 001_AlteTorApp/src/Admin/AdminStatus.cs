/*
 * Defines what the status page shows (load phase, server status, error) and bundles a gateway,
 * admin mode, reactor and main thread as options.
 */
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin;

/// <summary>What the status page shows.</summary>
public sealed record StatusView(AdminLoad Load, ServerStatus? Status, AppError? Error)
{
	/// <summary>
	/// Shared starting value: nothing loaded yet, no status and no error.
	/// </summary>
	public static StatusView Idle { get; } = new(AdminLoad.Idle, null, null);
}

public sealed record AdminStatusOptions(
	IAdminStatusGateway Gateway,
	AdminMode Admin,
	Reactor Reactor,
	IMainThread Main);
