using AlteTor.Core;

namespace AlteTor.Api;

/// <summary>
/// A call the API refused, or that got no answer: the <see cref="AppError"/> the client shows and decides on,
/// the answer's status (null when none came) and the problem the answer named.
/// </summary>
public sealed class ApiRequestException : Exception
{
    public ApiRequestException(AppError error)
        : this(error, null, null)
    {
    }

    public ApiRequestException(AppError error, ApiProblem? problem, Exception? innerException)
        : base($"{error?.Code}: {error?.Details}", innerException)
    {
        ArgumentNullException.ThrowIfNull(error);
        Error = error;
        Problem = problem;
    }

    /// <summary>The refusal as the client shows it.</summary>
    public AppError Error { get; }

    /// <summary>The answer's HTTP status; null when no answer came.</summary>
    public int? Status => Error.HttpStatus;

    /// <summary>The answer's status and its <c>error</c> word, where it had an answer.</summary>
    public ApiProblem? Problem { get; }
}

/// <summary>What a refusing answer named besides its code: its status and its <c>error</c> word (the planner's <c>itemNotFound</c>).</summary>
public sealed record ApiProblem(int? Status, string? Error);
