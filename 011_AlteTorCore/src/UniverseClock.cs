namespace AlteTor.Core;

/// <summary>
/// The server clock and the pause.
///
/// Between updates the universe time keeps counting on the server clock's
/// estimate; while paused it holds the last reported value.
/// </summary>
public sealed class UniverseClock
{
    private readonly ServerClock _server;
    private long _reportedUt;
    private DateTimeOffset _reportedAt;

    public UniverseClock(ServerClock server)
    {
        ArgumentNullException.ThrowIfNull(server);
        _server = server;
    }

    /// <summary>Fires when <see cref="IsPaused"/> changes value.</summary>
    public event Action? PauseChanged;

    public bool IsKnown { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>The server's own reason word, such as <c>"maintenance"</c>.</summary>
    public string? PauseReason { get; private set; }

    /// <summary>Fires when the window differs, or when maintenance begins or ends.</summary>
    public event Action? MaintenanceChanged;

    /// <summary>
    /// The planned window, or <c>null</c> when nothing is scheduled.
    /// </summary>
    public MaintenanceWindow? Maintenance { get; private set; }

    /// <summary>Whether the planned window has begun, or the server is paused for maintenance.</summary>
    public bool UnderMaintenance => Maintenance?.Started == true
        || (IsPaused && PauseReason == "maintenance");

    /// <summary>
    /// <c>null</c> until the server has been heard once. Carries on counting
    /// between packets and holds still while paused.
    /// </summary>
    public long? NowUt
    {
        get
        {
            if (!IsKnown) return null;
            if (IsPaused) return _reportedUt;

            // UT advances one unit per millisecond of the server estimate since the report's own
            // stamp. For example, 5000 reported 2.7 ms ago reads 5002. An estimate behind the
            // stamp holds at the reported value rather than going back.
            TimeSpan elapsed = _server.Now - _reportedAt;
            return elapsed > TimeSpan.Zero
                ? _reportedUt + (long)Math.Floor(elapsed.TotalMilliseconds)
                : _reportedUt;
        }
    }

    public void Update(long ut, DateTimeOffset serverTime, bool paused, string? reason, MaintenanceWindow? maintenance = null)
    {
        // The first update raises no PauseChanged, because there is no earlier pause state to
        // differ from.
        bool pauseChanged = IsKnown && IsPaused != paused;
        // Taken before any field changes, so the test after the assignments compares the old state
        // with the new.
        bool wasUnderMaintenance = UnderMaintenance;
        // The first update always raises MaintenanceChanged.
        bool maintenanceChanged = !IsKnown || Maintenance != maintenance;

        _reportedUt = ut;
        _reportedAt = serverTime;
        IsPaused = paused;
        // The reason is kept only while paused, so UnderMaintenance cannot report an earlier
        // maintenance pause.
        PauseReason = paused ? reason : null;
        Maintenance = maintenance;
        IsKnown = true;

        // Events fire only after every field is set, so handlers read the new state.
        if (pauseChanged) PauseChanged?.Invoke();
        if (maintenanceChanged || UnderMaintenance != wasUnderMaintenance) MaintenanceChanged?.Invoke();
    }
}
