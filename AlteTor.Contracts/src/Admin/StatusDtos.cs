/*
 * Shapes of the admin status read: overall status, build, server time, database and Redis health,
 * and the universe clock.
 */
namespace AlteTor.Contracts.Admin;

public enum AdminStatusDtoStatus { Ok, Degraded }

public enum AdminStatusDtoDatabase { Ok, Down }

public enum AdminStatusDtoRedis { Ok, Down }

public sealed class AdminStatusDto
{
    public AdminStatusDtoStatus Status { get; set; }
    public string Build { get; set; } = "";
    public DateTimeOffset ServerTime { get; set; }
    public AdminStatusDtoDatabase Database { get; set; }
    public AdminStatusDtoRedis Redis { get; set; }
    public AdminStatusClockDto UniverseClock { get; set; } = new();
}

public sealed class AdminStatusClockDto
{
    public long Ut { get; set; }
    public bool Paused { get; set; }
    /// <summary>
    /// Reason is a plain string here, while the maintenance clock uses UniversePauseDtoReason.
    /// </summary>
    public string? Reason { get; set; }
}
