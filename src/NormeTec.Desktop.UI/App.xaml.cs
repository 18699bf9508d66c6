/*
 * Starts native log redirection, then records startup diagnostics with the process path, device
 * uid, signaling endpoint and runtime role before the normal WPF startup. If gathering diagnostics
 * throws, the error is logged and startup goes on.
 */
using System;
using System.Diagnostics;
using System.Windows;
using NormeTec.Desktop.Core.Diagnostics;
using NormeTec.Desktop.UI.Configuration;

namespace NormeTec.Desktop.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        NativeLogRedirect.Start();
        try
        {
            var signaling = ConfigurationProvider.GetSignalingOptions();
            var runtimeRole = RuntimeRoleProvider.GetRole();
            // The process path falls back from Environment.ProcessPath to the main module's file
            // name, then to "unknown".
            RuntimeDiagnostics.InitializeStartup(
                Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "unknown",
                HostCredentialsProvider.GetDeviceUid(),
                signaling.Endpoint,
                RuntimeRoleProvider.ToDiagnosticName(runtimeRole));
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.Write("APP", $"Startup diagnostics failed: {ex}");
        }

        base.OnStartup(e);
    }
}
