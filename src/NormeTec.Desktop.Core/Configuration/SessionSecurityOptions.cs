namespace NormeTec.Desktop.Core.Configuration;

/// <summary>
/// Timeouts and policies that govern session lifetime.
/// </summary>
public sealed class SessionSecurityOptions
{
    /// <summary>
    /// Idle timeout in minutes before a session is dropped due to inactivity.
    /// Default: 15 minutes.
    /// </summary>
    public int IdleTimeoutMinutes { get; set; } = 15;

    /// <summary>
    /// Absolute session timeout in minutes. Even active sessions expire.
    /// Default: 480 minutes (8 hours).
    /// </summary>
    public int AbsoluteTimeoutMinutes { get; set; } = 480;

    /// <summary>
    /// When true, privileged role assignments require the user's session to have passed MFA.
    /// </summary>
    public bool RequireMfaForPrivilegedRoles { get; set; } = true;

    /// <summary>
    /// Roles considered privileged and subject to stricter session policies.
    /// </summary>
    public HashSet<string> PrivilegedRoles { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "TenantAdmin",
        "SecurityOfficer",
        "SupportTechnician",
    };

    /// <summary>
    /// When true, every session validation must also confirm the request comes from
    /// the same device that created the session.
    /// </summary>
    public bool EnforceDeviceBinding { get; set; } = true;
}
