/*
 * Writes timestamped, role-tagged lines to Trace and appends them to normetec-runtime.log under
 * the local application data folder; InitializeStartup is a fixed run of five Write calls
 * recording the process path, device UID, signaling endpoint and runtime role.
 */
using System.Diagnostics;
using System.Text;

namespace NormeTec.Desktop.Core.Diagnostics;

/// <summary>
/// Diagnóstico do runtime .NET: escreve para o Trace e também num ficheiro de log
/// no perfil local do utilizador.
/// </summary>
public static class RuntimeDiagnostics
{
    private static readonly object Sync = new();
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NormeTec");
    public static string LogPath => Path.Combine(LogDirectory, "normetec-runtime.log");

    public static void InitializeStartup(string processPath, string deviceUid, string signalingEndpoint, string runtimeRole)
    {
        Write("APP", "NormeTec Desktop started");
        Write("APP", $"Process path: {processPath}");
        Write("APP", $"Device UID: {deviceUid}");
        Write("APP", $"Signaling endpoint: {signalingEndpoint}");
        Write("APP", $"Runtime role: {runtimeRole}");
    }

    public static void Write(string role, string message)
    {
        // Example: Write("APP", "x") gives an ISO 8601 round-trip timestamp followed by "[APP] x".
        var line = $"{DateTimeOffset.Now:O} [{role}] {message}";
        Trace.WriteLine(line);
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // The lock serializes appends from concurrent threads in this process; if the folder
            // or file write fails, the line goes to Trace again with the error text.
            lock (Sync)
            {
                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(line + " [FILE_LOGGING_FAILED: " + ex.Message + "]");
        }
    }
}
