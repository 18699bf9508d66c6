/*
 * Decides whether a session may continue by checking a user and token against configured limits,
 * using the current time from an injected clock. Options are read once and validated in the
 * constructor, so a bad timeout setting fails at construction rather than on each call. Evaluate
 * runs device binding, token expiry, idle timeout, absolute lifetime and MFA checks in a fixed
 * order and keeps only the first failure. It logs pass or fail with user and tenant, and returns
 * the computed deadlines with the result.
 */
using NormeTec.Desktop.Core.Abstractions;
using NormeTec.Desktop.Core.Configuration;
using NormeTec.Desktop.Core.Logging;
using NormeTec.Desktop.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NormeTec.Desktop.Core.Services;

public sealed class SessionSecurityService : ISessionSecurityService
{
    private readonly ITimeProvider _timeProvider;
    private readonly SessionSecurityOptions _options;
    private readonly ILogger<SessionSecurityService> _logger;

    public SessionSecurityService(
        ITimeProvider timeProvider,
        IOptions<SessionSecurityOptions> options,
        ILogger<SessionSecurityService> logger)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        _options = options.Value;
        // Rejects non-positive timeouts and an absolute limit shorter than the idle limit. For
        // example, idle 30 with absolute 20 throws.
        ValidateOptions(_options);
    }

    public SessionSecurityEvaluation Evaluate(UserIdentity user, AuthToken token, DateTimeOffset lastActivityUtc)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(token);

        var now = _timeProvider.UtcNow;
        // The idle deadline moves with activity. Last activity at 10:00 with a 15-minute idle
        // limit gives 10:15, and any evaluation at or after 10:15 fails.
        var idleDeadline = lastActivityUtc.AddMinutes(_options.IdleTimeoutMinutes);
        // The absolute deadline is fixed from the token's issue time, so activity never extends
        // it. A token issued at 09:00 with 480 minutes ends at 17:00.
        var absoluteDeadline = token.IssuedAtUtc.AddMinutes(_options.AbsoluteTimeoutMinutes);

        var failureReason = SessionFailureReason.None;
        var isAuthorized = true;

        // Only the first matching check sets the reason, so a token that is both expired and bound
        // to another device reports a device binding mismatch. Every deadline comparison uses <=,
        // so reaching a deadline exactly already fails.
        if (_options.EnforceDeviceBinding && user.DeviceId != token.BoundDeviceId)
        {
            failureReason = SessionFailureReason.DeviceBindingMismatch;
            isAuthorized = false;
        }
        else if (token.ExpiresAtUtc <= now)
        {
            failureReason = SessionFailureReason.TokenExpired;
            isAuthorized = false;
        }
        else if (idleDeadline <= now)
        {
            failureReason = SessionFailureReason.IdleTimeoutExceeded;
            isAuthorized = false;
        }
        else if (absoluteDeadline <= now)
        {
            failureReason = SessionFailureReason.AbsoluteTimeoutExceeded;
            isAuthorized = false;
        }
        else if (_options.RequireMfaForPrivilegedRoles && RequiresMfa(user) && !user.MfaSatisfied)
        {
            failureReason = SessionFailureReason.MfaRequired;
            isAuthorized = false;
        }

        // Deadlines are returned even when authorization passes, so the caller learns when the
        // session will next expire.
        var evaluation = new SessionSecurityEvaluation(isAuthorized, failureReason, now, idleDeadline, absoluteDeadline);

        if (evaluation.IsAuthorized)
        {
            _logger.LogInformation(
                new EventId(LogEvents.SessionEvaluationPassed),
                "Session security evaluation passed for UserId {UserId}, TenantId {TenantId}.",
                user.UserId,
                user.TenantId);
        }
        else
        {
            _logger.LogWarning(
                new EventId(LogEvents.SessionEvaluationFailed),
                "Session security evaluation failed for UserId {UserId}, TenantId {TenantId}. Reason: {FailureReason}.",
                user.UserId,
                user.TenantId,
                evaluation.FailureReason);
        }

        return evaluation;
    }

    private static void ValidateOptions(SessionSecurityOptions options)
    {
        if (options.IdleTimeoutMinutes <= 0)
        {
            throw new InvalidOperationException("Idle timeout must be greater than zero.");
        }

        if (options.AbsoluteTimeoutMinutes <= 0)
        {
            throw new InvalidOperationException("Absolute timeout must be greater than zero.");
        }

        if (options.AbsoluteTimeoutMinutes < options.IdleTimeoutMinutes)
        {
            throw new InvalidOperationException("Absolute timeout must be greater than or equal to idle timeout.");
        }
    }

    /// <summary>
    /// Returns true as soon as any of the user's roles is in the configured privileged set. A user
    /// with no roles never requires MFA under this check.
    /// </summary>
    private bool RequiresMfa(UserIdentity user)
    {
        foreach (var role in user.Roles)
        {
            if (_options.PrivilegedRoles.Contains(role))
            {
                return true;
            }
        }

        return false;
    }
}
