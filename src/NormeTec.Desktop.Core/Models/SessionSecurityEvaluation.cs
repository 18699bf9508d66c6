using System;

namespace NormeTec.Desktop.Core.Models;

/// <summary>
/// Represents a policy evaluation result for session authorization.
/// </summary>
public sealed record SessionSecurityEvaluation
{
    /// <summary>
    /// Creates a <see cref="SessionSecurityEvaluation"/>.
    /// </summary>
    public SessionSecurityEvaluation(
        bool isAuthorized,
        string failureReason,
        DateTimeOffset evaluatedAtUtc,
        DateTimeOffset idleTimeoutAtUtc,
        DateTimeOffset absoluteTimeoutAtUtc)
    {
        // No ordering between the three timestamps is checked here, unlike the token constructor.
        IsAuthorized = isAuthorized;
        // Null, empty or whitespace reasons become "none", so consumers never see a null reason,
        // even for failed evaluations.
        FailureReason = string.IsNullOrWhiteSpace(failureReason) ? SessionFailureReason.None : failureReason;
        EvaluatedAtUtc = evaluatedAtUtc;
        IdleTimeoutAtUtc = idleTimeoutAtUtc;
        AbsoluteTimeoutAtUtc = absoluteTimeoutAtUtc;
    }

    /// <summary>
    /// Gets whether the session passed authorization checks.
    /// </summary>
    public bool IsAuthorized { get; }

    /// <summary>
    /// Gets failure reason code when authorization fails.
    /// </summary>
    public string FailureReason { get; }

    /// <summary>
    /// Gets evaluation timestamp in UTC.
    /// </summary>
    public DateTimeOffset EvaluatedAtUtc { get; }

    /// <summary>
    /// Gets idle expiry timestamp in UTC.
    /// </summary>
    public DateTimeOffset IdleTimeoutAtUtc { get; }

    /// <summary>
    /// Gets absolute session expiry timestamp in UTC.
    /// </summary>
    public DateTimeOffset AbsoluteTimeoutAtUtc { get; }
}
