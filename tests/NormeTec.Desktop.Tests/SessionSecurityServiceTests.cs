/*
 * Checks SessionSecurityService against a frozen clock. Each test builds the service through
 * CreateService, which uses the default options unless given others and discards log output. It
 * then either calls Evaluate or expects construction to fail.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NormeTec.Desktop.Core.Abstractions;
using NormeTec.Desktop.Core.Configuration;
using NormeTec.Desktop.Core.Models;
using NormeTec.Desktop.Core.Services;

namespace NormeTec.Desktop.Tests;

public class SessionSecurityServiceTests
{
    /// <summary>
    /// Every time the service reads comes from this instant, so offsets below are exact distances
    /// from its clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private sealed class FixedTime : ITimeProvider
    {
        public DateTimeOffset UtcNow => Now;
    }

    private static SessionSecurityService CreateService(SessionSecurityOptions? options = null) =>
        new(new FixedTime(), Options.Create(options ?? new SessionSecurityOptions()), NullLogger<SessionSecurityService>.Instance);

    // Each row breaks its own rule and every rule checked after it, so the expected reason shows
    // the order: device binding, token expiry, idle, absolute, then MFA.
    [Theory]
    [InlineData(0, SessionFailureReason.DeviceBindingMismatch)]
    [InlineData(1, SessionFailureReason.TokenExpired)]
    [InlineData(2, SessionFailureReason.IdleTimeoutExceeded)]
    [InlineData(3, SessionFailureReason.AbsoluteTimeoutExceeded)]
    [InlineData(4, SessionFailureReason.MfaRequired)]
    [InlineData(5, SessionFailureReason.None)]
    public void Evaluate_ReportsTheFirstBrokenRuleInOrder(int firstBroken, string expected)
    {
        var device = Guid.NewGuid();
        // Rows up to 4 give a privileged role without MFA, and row 0 also binds the user to a
        // different device than the token's. Row 5's Viewer role passes without MFA.
        var user = new UserIdentity(
            Guid.NewGuid(),
            Guid.NewGuid(),
            "Tech",
            firstBroken <= 4 ? new[] { "supporttechnician" } : new[] { "Viewer" },
            mfaSatisfied: false,
            firstBroken <= 0 ? Guid.NewGuid() : device);
        // The default absolute limit is 480 minutes, so -481 breaks it by one minute. The expiry
        // and idle rows sit on the boundary: expiring exactly at Now, and idling exactly 15
        // minutes, both count as broken.
        var issued = firstBroken <= 3 ? Now.AddMinutes(-481) : Now.AddMinutes(-10);
        var expires = firstBroken <= 1 ? Now : Now.AddHours(1);
        var lastActivity = firstBroken <= 2 ? Now.AddMinutes(-15) : Now.AddMinutes(-1);

        var evaluation = CreateService().Evaluate(user, new AuthToken(Guid.NewGuid(), issued, expires, device), lastActivity);

        Assert.Equal(expected, evaluation.FailureReason);
        Assert.Equal(expected == SessionFailureReason.None, evaluation.IsAuthorized);
        // Both deadlines are reported whatever the outcome. Row 2, for instance, yields an idle
        // deadline of Now and an absolute deadline 470 minutes ahead.
        Assert.Equal(lastActivity.AddMinutes(15), evaluation.IdleTimeoutAtUtc);
        Assert.Equal(issued.AddMinutes(480), evaluation.AbsoluteTimeoutAtUtc);
    }

    [Fact]
    public void Evaluate_IgnoresDeviceAndMfaWhenTheOptionsTurnThemOff()
    {
        // The token's device differs from the user's and TenantAdmin lacks MFA, so only these two
        // switches allow authorization.
        var options = new SessionSecurityOptions { EnforceDeviceBinding = false, RequireMfaForPrivilegedRoles = false };
        var user = new UserIdentity(Guid.NewGuid(), Guid.NewGuid(), "Admin", new[] { "TenantAdmin" }, false, Guid.NewGuid());
        var token = new AuthToken(Guid.NewGuid(), Now.AddMinutes(-1), Now.AddHours(1), Guid.NewGuid());

        Assert.True(CreateService(options).Evaluate(user, token, Now).IsAuthorized);
    }

    /// <summary>
    /// The rows are a zero idle timeout, a zero absolute timeout, and an absolute timeout shorter
    /// than the idle one.
    /// </summary>
    [Theory]
    [InlineData(0, 480)]
    [InlineData(15, 0)]
    [InlineData(30, 20)]
    public void Constructor_RejectsInvalidTimeouts(int idle, int absolute)
    {
        var options = new SessionSecurityOptions { IdleTimeoutMinutes = idle, AbsoluteTimeoutMinutes = absolute };

        Assert.Throws<InvalidOperationException>(() => CreateService(options));
    }
}
