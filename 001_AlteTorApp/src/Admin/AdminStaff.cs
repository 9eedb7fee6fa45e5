using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin;

/// <summary>What the roster page shows.</summary>
public sealed record StaffView(
	AdminLoad Load,
	IReadOnlyList<StaffMember> Members,
	StaffMemberDetail? Selected,
	bool Busy,
	AppError? Error)
{
	public static StaffView Idle { get; } = new(AdminLoad.Idle, Array.Empty<StaffMember>(), null, false, null);
}

public sealed record AdminStaffOptions(
	IAdminStaffGateway Gateway,
	AdminMode Admin,
	Reactor Reactor,
	IMainThread Main);

/// <summary>
/// The Owner's staff page (10.5): the roster, one member's detail, invite, role change,
/// deactivate, and the operator actions that do not change identity at all — end a member's
/// sessions, revoke one of their tokens.
///
/// The roster only loads for an Owner (<see cref="OwnerOnly"/>).
/// </summary>
public sealed class AdminStaff : IDisposable
{
	private readonly AdminStaffOptions _options;
	private readonly State<StaffView> _view;
	private readonly CancellationTokenSource _stop = new();
	private int _generation;
	private bool _disposed;

	public AdminStaff(AdminStaffOptions options)
	{
		_options = options ?? throw new ArgumentNullException(nameof(options));
		_view = options.Reactor.State(StaffView.Idle);
		options.Admin.Cleared += Clear;
	}

	public IReadOnlyState<StaffView> View => _view;

	public bool OwnerOnly => _options.Admin.Role.Value is StaffRole.Owner;

	/// <summary>
	/// The roster. Idempotent, and generation-guarded like the sibling services: opening again
	/// while one is running keeps the one that started last.
	/// </summary>
	public async Task OpenAsync()
	{
		// Non-owners never send the request, and the view is left as it is.
		if (!OwnerOnly)
		{
			return;
		}

		int generation = ++_generation;
		// A refresh keeps showing Ready with the current roster rather than flashing back to
		// Loading.
		if (_view.Value.Load is not AdminLoad.Ready)
		{
			_view.Value = _view.Value with { Load = AdminLoad.Loading, Error = null };
		}

		(IReadOnlyList<StaffMember>? members, AppError? error) =
			await AttemptAsync(_options.Gateway.ListAsync(_stop.Token));
		// A newer OpenAsync or a Clear since the request started makes this answer outdated, so it
		// is dropped without touching the view.
		if (generation != _generation || _disposed)
		{
			return;
		}

		if (members is null)
		{
			// A failed refresh after a good load marks the roster Stale and keeps the old members;
			// a first load that fails becomes Failed.
			_view.Value = _view.Value with
			{
				Load = _view.Value.Load is AdminLoad.Ready ? AdminLoad.Stale : AdminLoad.Failed,
				Error = error
			};
			return;
		}

		_view.Value = _view.Value with { Load = AdminLoad.Ready, Members = members, Error = null };

		// Keep a member selected across a refresh — the operator should not lose their place
		// just because the roster reloaded.
		if (_view.Value.Selected is { } selected)
		{
			await SelectAsync(selected.Member.Id);
		}
	}

	public async Task SelectAsync(Guid id)
	{
		// Captured, not incremented: a later OpenAsync or Clear makes this answer obsolete.
		int generation = _generation;
		_view.Value = _view.Value with { Busy = true, Error = null };
		(StaffMemberDetail? detail, AppError? error) =
			await AttemptAsync(_options.Gateway.DetailAsync(id, _stop.Token));
		if (generation != _generation || _disposed)
		{
			return;
		}

		// If the detail failed, the previous selection stays visible beside the error.
		_view.Value = _view.Value with { Busy = false, Selected = detail ?? _view.Value.Selected, Error = error };
	}

	public void Deselect() => _view.Value = _view.Value with { Selected = null };

	public async Task InviteAsync(string email, StaffRole role, string? locale, HeavyActionRequest request,
		CancellationToken cancel)
	{
		ArgumentNullException.ThrowIfNull(request);
		StaffMember member = await MainThreadHop.OnMainAsync(
			_options.Main,
			_options.Gateway.InviteAsync(email, role, locale, StepUpOf(request), cancel));
		// Gateway failures throw to the caller; the roster reloads only after the invite
		// succeeded.
		await OpenAsync();
		await SelectAsync(member.Id);
	}

	public async Task ChangeRoleAsync(Guid id, StaffRole role, HeavyActionRequest request, CancellationToken cancel)
	{
		ArgumentNullException.ThrowIfNull(request);
		await MainThreadHop.OnMainAsync(
			_options.Main,
			_options.Gateway.ChangeRoleAsync(id, role, StepUpOf(request), cancel));
		await OpenAsync();
	}

	public async Task DeactivateAsync(Guid id, HeavyActionRequest request, CancellationToken cancel)
	{
		ArgumentNullException.ThrowIfNull(request);
		await MainThreadHop.OnMainAsync(
			_options.Main,
			_options.Gateway.DeactivateAsync(id, StepUpOf(request), cancel));
		await OpenAsync();
	}

	public Task EndSessionsAsync(Guid? session) => OnSelectedAsync(id =>
		_options.Gateway.EndSessionsAsync(id, session, _stop.Token));

	public Task RevokeTokenAsync(Guid token) => OnSelectedAsync(id =>
		_options.Gateway.RevokeTokenAsync(id, token, _stop.Token));

	public void Dispose()
	{
		// Set before cancelling so the catch filters treat the resulting cancellation as a silent
		// stop.
		_disposed = true;
		_options.Admin.Cleared -= Clear;
		_stop.Cancel();
		_stop.Dispose();
	}

	/// <summary>
	/// A member's own operator action (sessions, token). The member is re-read afterwards so the
	/// page shows the endpoint's answer, not a guess — and a refused action keeps the current
	/// detail visible next to the problem that explains it.
	/// </summary>
	private async Task OnSelectedAsync<T>(Func<Guid, Task<T>> call)
	{
		StaffMemberDetail? selected = _view.Value.Selected;
		// One operator action at a time; a call while Busy is ignored.
		if (selected is null || _view.Value.Busy)
		{
			return;
		}

		int generation = _generation;
		_view.Value = _view.Value with { Busy = true, Error = null };
		try
		{
			await MainThreadHop.OnMainAsync(_options.Main, call(selected.Member.Id));
		}
		catch (OperationCanceledException) when (_disposed)
		{
			return;
		}
		catch (Api.ApiRequestException failure)
		{
			if (generation == _generation)
			{
				_view.Value = _view.Value with { Busy = false, Error = failure.Error };
			}

			return;
		}

		if (generation == _generation)
		{
			await SelectAsync(selected.Member.Id);
		}
	}

	private static StaffStepUp StepUpOf(HeavyActionRequest request) =>
		new(request.Reason, request.TwoFactorCode);

	private void Clear()
	{
		// Bumping the generation makes every request still in flight discard its answer, so
		// nothing from before leaving admin mode repaints the page.
		_generation++;
		_view.Value = StaffView.Idle;
	}

	private async Task<(T? Value, AppError? Error)> AttemptAsync<T>(Task<T> call) where T : class
	{
		try
		{
			return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
		}
		catch (OperationCanceledException) when (_disposed)
		{
			return (null, null);
		}
		catch (Api.ApiRequestException failure)
		{
			return (null, failure.Error);
		}
	}
}
