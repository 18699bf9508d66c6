using System;
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.UI.Configuration;

/// <summary>
/// The side of a session this app plays, read from NORMETEC_RUNTIME_ROLE; anything but
/// "technician" (any case) runs the app as the host.
/// </summary>
public static class RuntimeRoleProvider
{
    public const string EnvironmentVariableName = "NORMETEC_RUNTIME_ROLE";

    public static RemoteSessionRole GetRole()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable(EnvironmentVariableName),
            "technician",
            StringComparison.OrdinalIgnoreCase)
            ? RemoteSessionRole.Technician
            : RemoteSessionRole.Host;
    }

    // The same tags RuntimeDiagnostics lines carry.
    public static string ToDiagnosticName(RemoteSessionRole role)
    {
        return role == RemoteSessionRole.Technician ? "TECHNICIAN" : "HOST";
    }
}
