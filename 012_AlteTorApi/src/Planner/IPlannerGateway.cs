namespace AlteTor.Api.Planner;

/// <summary>
/// The planner's one call and everything it answered.
/// </summary>
public interface IPlannerGateway
{
    /// <summary>
    /// The whole plan comes back as one answer to one request.
    /// </summary>
    Task<PlanAnswer> PlanAsync(PlanRequest request, CancellationToken cancel);
}
