/*
 * On Windows, points the process's native standard-error handle at a log file under the local
 * application data folder, so text the native engine writes to stderr lands on disk, and reports
 * the outcome through RuntimeDiagnostics.Write. Start acts once per process: the open stream stays
 * in a static field, which also keeps open the handle given to SetStdHandle.
 */
using System.Runtime.InteropServices;

namespace NormeTec.Desktop.Core.Diagnostics;

/// <summary>
/// Redireciona o stderr nativo do processo para um ficheiro fixo no perfil do
/// utilizador, para permitir auditar os logs do engine mesmo fora de uma consola.
/// </summary>
public static class NativeLogRedirect
{
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NormeTec", "normetec-native.log");

    /// <summary>
    /// Win32 selector for the standard error handle, passed to SetStdHandle.
    /// </summary>
    private const int StdErrorHandle = -12;
    private const long MaxBytes = 20L * 1024 * 1024;
    private static FileStream? _stream;

    public static void Start()
    {
        if (!OperatingSystem.IsWindows() || _stream is not null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var info = new FileInfo(LogPath);
            // A log over 20 MiB (20,971,520 bytes) is renamed to .old, replacing any earlier .old,
            // so only one rotated copy is kept.
            if (info.Exists && info.Length > MaxBytes)
                File.Move(LogPath, LogPath + ".old", true);
            File.AppendAllText(LogPath,
                $"{Environment.NewLine}===== NormeTec started {DateTimeOffset.Now:O} pid={Environment.ProcessId} ====={Environment.NewLine}");
            _stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            SetStdHandle(StdErrorHandle, _stream.SafeFileHandle.DangerousGetHandle());
            RuntimeDiagnostics.Write("APP", "Native log: " + LogPath);
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.Write("APP", "Native log redirect failed: " + ex.Message);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(int nStdHandle, IntPtr hHandle);
}
