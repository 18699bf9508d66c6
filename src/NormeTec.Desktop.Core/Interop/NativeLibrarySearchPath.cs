/*
 * Adds directories to the Windows DLL search path and finds native library files shipped with the
 * app. RegisterDirectory ignores non-Windows platforms and blank paths, makes the path absolute
 * and skips paths already recorded. On the first new path it switches the process to the default
 * DLL search directories, then it calls AddDllDirectory, all under one lock that guards the shared
 * set and flag. FindBundledLibrary checks the runtime's native search directories, then the
 * assembly directory, then the base directory, and returns the first match as a full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NormeTec.Desktop.Core.Interop;

/// <summary>
/// Registers the application directory so Windows loads packaged native dependencies consistently.
/// </summary>
internal static class NativeLibrarySearchPath
{
    private const int LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
    /// <summary>
    /// Set only after SetDefaultDllDirectories succeeds, and read and written only under SyncRoot.
    /// </summary>
    private static bool _defaultDllDirectoriesInitialized;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(int directoryFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint AddDllDirectory(string newDirectory);

    public static void RegisterApplicationDirectory()
    {
        RegisterDirectory(ApplicationDirectory);
    }

    public static string ApplicationDirectory
    {
        get
        {
            var assemblyLocation = typeof(NativeLibrarySearchPath).Assembly.Location;
            var candidate = string.IsNullOrEmpty(assemblyLocation)
                ? null
                : Path.GetDirectoryName(assemblyLocation);

            // Falls back to AppContext.BaseDirectory when Assembly.Location is empty or has no
            // directory part.
            return string.IsNullOrEmpty(candidate)
                ? AppContext.BaseDirectory
                : candidate;
        }
    }

    public static string? FindBundledLibrary(string fileName)
    {
        var appContextCandidates = new List<string>();
        if (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string nativeDirectories)
        {
            // Entries are split on Path.PathSeparator with empty segments dropped, so "a;;b" on
            // Windows yields two directories.
            appContextCandidates.AddRange(nativeDirectories.Split(
                Path.PathSeparator,
                StringSplitOptions.RemoveEmptyEntries));
        }

        appContextCandidates.Add(ApplicationDirectory);
        appContextCandidates.Add(AppContext.BaseDirectory);

        foreach (var directory in appContextCandidates)
        {
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    public static void RegisterDirectory(string directoryPath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        // Normalizing before the lookup makes relative and absolute spellings of one directory
        // share a single entry in RegisteredPaths.
        directoryPath = Path.GetFullPath(directoryPath);

        lock (SyncRoot)
        {
            // Add returns false for a path already present (ignoring case), so each directory
            // reaches AddDllDirectory at most once per process.
            if (!RegisteredPaths.Add(directoryPath))
            {
                return;
            }

            if (!_defaultDllDirectoriesInitialized)
            {
                // This restricts later library loads to the standard locations plus directories
                // added through AddDllDirectory.
                if (!SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS))
                {
                    var setDefaultError = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException($"SetDefaultDllDirectories failed with error {setDefaultError}.");
                }

                _defaultDllDirectoriesInitialized = true;
            }

            if (AddDllDirectory(directoryPath) == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"AddDllDirectory failed for '{directoryPath}' with error {error}.");
            }
        }
    }

    private static readonly object SyncRoot = new();
    private static readonly HashSet<string> RegisteredPaths = new(StringComparer.OrdinalIgnoreCase);
}
