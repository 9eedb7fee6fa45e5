using AlteTor.Api;
using AlteTor.Api.Auth;
using AlteTor.App.Entry;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Session;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>Dependencies of the administrative mode.</summary>
/// <param name="Entry">Login and two-factor client state.</param>
/// <param name="Session">Current signed-in account.</param>
/// <param name="TwoFactor">Two-factor gateway used for re-check.</param>
/// <param name="Reactor">Reactive graph root.</param>
/// <param name="Main">Dispatcher for resumed calls.</param>
/// <param name="Time">Command-time source.</param>
public sealed record AdminModeOptions(
    EntryFlow Entry,
    ClientSession Session,
    AlteTor.Api.Auth.ITwoFactorGateway TwoFactor,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time);

/// <summary>Observable admin state, workspace lock, and ten-minute step-up window.</summary>
public sealed partial class AdminMode : IDisposable
{
    /// <summary>Idle time before the admin workspace locks.</summary>
    public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(30);

    /// <summary>Window in which re-entering the code counts as an administrative decision.</summary>
    public static readonly TimeSpan StepUpWindow = TimeSpan.FromMinutes(10);

    private readonly AdminModeOptions _options;
    private readonly State<bool> _locked;
    private readonly State<bool> _open;
    private readonly Effect _follow;
    private bool _isOpen;
    private bool _isLocked;
    private long _lastInput;
    private long? _stepUpAt;
    private bool _unlocking;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Creates administrative mode over the existing session.</summary>
    /// <param name="options">Reactor, clients, and clock.</param>
    public AdminMode(AdminModeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _options = options;
        var reactor = options.Reactor;
        _locked = reactor.State(false);
        _open = reactor.State(false);
        Role = reactor.Computed<StaffRole?>(
            () =>
            {
                var account = options.Session.Account.Value;
                // Staff status, two-factor, and sign-in must all hold; if any of them fails, the
                // role is null.
                return account is
                    {
                        IsStaff: true,
                        TwoFactorEnabled: true,
                    }
                    && options.Session.IsSignedIn.Value
                    ? account.StaffRole
                    : null;
            });
        // A role alone does not render the workspace; the open flag must also be set.
        Active = reactor.Computed(() => Role.Value.HasValue && _open.Value);
        _follow = reactor.Effect(Follow);
    }

    /// <summary>Reactor shared with the session state.</summary>
    public Reactor Reactor => _options.Reactor;

    /// <summary>Current administrative role, null when unauthorised or signed out.</summary>
    public IReadOnlyState<StaffRole?> Role { get; }

    /// <summary>True while the admin workspace should render.</summary>
    public IReadOnlyState<bool> Active { get; }

    /// <summary>True while the admin workspace is hidden behind re-authentication.</summary>
    public IReadOnlyState<bool> Locked => _locked;

    /// <summary>True once the admin workspace has been locked while in use.</summary>
    public bool LockedInUse { get; private set; }

    /// <summary>True while the last step-up is inside its window.</summary>
    public bool StepUpOpen =>
        _stepUpAt is { } elapsed && _options.Time.GetElapsedTime(elapsed) < StepUpWindow;

    /// <summary>Fires when the admin workspace locks.</summary>
    public event Action? Cleared;

    /// <summary>Records admin activity against the idle clock.</summary>
    public void Input()
    {
        // Activity behind the lock must not count against the idle clock.
        if (!_isLocked)
        {
            _lastInput = _options.Time.GetTimestamp();
        }
    }

    /// <summary>Locks after a fixed period without admin activity.</summary>
    public void Tick()
    {
        if (_isOpen && !_isLocked &&
            _options.Time.GetElapsedTime(_lastInput) >= IdleLimit)
        {
            Lock();
        }
    }

    /// <summary>Locks the admin workspace and opens re-authentication.</summary>
    public void Lock()
    {
        if (!_isOpen || _isLocked)
        {
            return;
        }

        LockedInUse = true;
        SetLocked(true);
        // Locking discards any step-up, so a new code is required after the workspace unlocks.
        _stepUpAt = null;
        Cleared?.Invoke();
    }

    /// <summary>Submits a second-factor code and unlocks the workspace on success.</summary>
    public async Task<AppError?> UnlockAsync(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // A second call while one is in flight returns null without submitting its code.
        if (_unlocking)
        {
            return null;
        }

        _unlocking = true;
        try
        {
            await _options.Main.OnMainAsync(
                _options.TwoFactor.StepUpAsync(code.Trim(), _stop.Token));
            // Recording the step-up before clearing the lock means a successful code leaves the
            // ten-minute window open from this moment.
            SteppedUp();
            SetLocked(false);
            // While the workspace was locked, Input ignored activity, so the idle clock is
            // restarted here; otherwise the next Tick would lock it again at once.
            _lastInput = _options.Time.GetTimestamp();
            return null;
        }
        catch (ApiRequestException failure)
        {
            // Only API failures become a returned error, and the workspace stays locked; other
            // exceptions propagate.
            return failure.Error;
        }
        finally
        {
            _unlocking = false;
        }
    }

    /// <summary>Records a successful re-check so destructive commands may proceed at once.</summary>
    public void SteppedUp() => _stepUpAt = _options.Time.GetTimestamp();

    /// <summary>Decides whether the current role may perform the given action.</summary>
    public StaffDecision May(StaffPermission permission, StaffActionFacts? facts = null)
    {
        var role = Role.Value;
        // With no role, StaffPermissions is never consulted.
        return role is { } current
            ? StaffPermissions.Decide(current, permission, facts)
            : new StaffDecision(false, true);
    }

    /// <summary>Cancels pending work.</summary>
    public void Dispose()
    {
        _follow.Dispose();
        // Cancel runs before Dispose because cancelling a disposed source throws.
        _stop.Cancel();
        _stop.Dispose();
    }

    private void SetLocked(bool locked)
    {
        // The guards in Input, Tick, and Lock read the plain field, so it must always change
        // together with the observable.
        _isLocked = locked;
        _locked.Value = locked;
    }
}
