/*
 * String codes for session evaluation outcomes: "none", token expiry, idle or absolute timeout,
 * required MFA, or device binding mismatch.
 */
namespace NormeTec.Desktop.Core.Models;

public static class SessionFailureReason
{
    public const string None = "none";
    public const string TokenExpired = "token_expired";
    public const string IdleTimeoutExceeded = "idle_timeout_exceeded";
    public const string AbsoluteTimeoutExceeded = "absolute_timeout_exceeded";
    public const string MfaRequired = "mfa_required";
    public const string DeviceBindingMismatch = "device_binding_mismatch";
}
