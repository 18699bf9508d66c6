/*
 * Loads a native library on Windows only, binds four of its exported functions to delegates, and
 * wraps each one in a method. Each wrapper checks the disposed flag, copies managed arguments into
 * unmanaged memory, makes the call and frees that memory in a finally block. Every native function
 * returns an int status, and any value other than zero becomes a PrivacyNativeException. Load
 * picks the library file: an explicit path first, then a bundled or build-output file, then a
 * lookup by bare file name. Metrics come back through a buffer that the native code fills as a
 * fixed struct of nine counters.
 */
using System.Runtime.InteropServices;
using NormeTec.Desktop.Core.Models;

namespace NormeTec.Desktop.Core.Interop;

public sealed class PrivacyNativeBridge : IDisposable
{
    /// <summary>
    /// The same file name serves the bundled lookup, every build-output candidate and the bare-name
    /// fallback.
    /// </summary>
    private const string LibraryName = "normetec_rust_core.dll";

    private readonly IntPtr _libraryHandle;
    private readonly CreatePrivacyManagerDelegate _createPrivacyManager;
    private readonly SetPrivacyModeDelegate _setPrivacyMode;
    private readonly ApplyPrivacyWriteDelegate _applyPrivacyWrite;
    private readonly QueryPrivacyMetricsDelegate _queryPrivacyMetrics;
    /// <summary>
    /// Set by Dispose and read by EnsureNotDisposed at the start of every public call.
    /// </summary>
    private bool _disposed;

    private PrivacyNativeBridge(IntPtr libraryHandle)
    {
        _libraryHandle = libraryHandle;
        // The exports are resolved once, here. NativeLibrary.GetExport throws when a name is not
        // exported, so a library missing any of the four exports fails construction instead of
        // failing at first use.
        _createPrivacyManager = LoadFunction<CreatePrivacyManagerDelegate>(
            libraryHandle,
            "nd_core_create_privacy_manager");
        _setPrivacyMode = LoadFunction<SetPrivacyModeDelegate>(
            libraryHandle,
            "nd_core_set_privacy_mode");
        _applyPrivacyWrite = LoadFunction<ApplyPrivacyWriteDelegate>(
            libraryHandle,
            "nd_core_apply_privacy_write");
        _queryPrivacyMetrics = LoadFunction<QueryPrivacyMetricsDelegate>(
            libraryHandle,
            "nd_core_query_privacy_metrics");
    }

    /// <summary>
    /// The lookup order is an explicit path, then the resolved default, then the bare name. A
    /// default file that exists but fails TryLoad is not reported as an error; control drops to the
    /// bare-name attempt.
    /// </summary>
    public static PrivacyNativeBridge Load(string? libraryPath = null)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException(
                "Privacy native bridge is supported only on Windows.");
        }

        // An explicit path never falls back. If the file is missing or fails to load, Load throws
        // instead of trying the bundled, build-output or bare-name lookups.
        if (!string.IsNullOrWhiteSpace(libraryPath))
        {
            // Relative paths are resolved against the current directory, so both error messages
            // show the absolute path that was tried.
            libraryPath = Path.GetFullPath(libraryPath);
            if (!File.Exists(libraryPath))
            {
                throw new DllNotFoundException(
                    $"Native library not found at '{libraryPath}'.");
            }

            // The file's directory is registered before the load is attempted, so registration
            // happens even when TryLoad then fails.
            NativeLibrarySearchPath.RegisterDirectory(Path.GetDirectoryName(libraryPath));

            if (!NativeLibrary.TryLoad(libraryPath, out var handle))
            {
                throw new DllNotFoundException(
                    $"Unable to load native library from path '{libraryPath}'.");
            }

            return new PrivacyNativeBridge(handle);
        }

        var resolvedPath = ResolveDefaultLibraryPath();
        if (resolvedPath is not null)
        {
            NativeLibrarySearchPath.RegisterDirectory(Path.GetDirectoryName(resolvedPath));

            if (NativeLibrary.TryLoad(resolvedPath, out var resolvedHandle))
            {
                return new PrivacyNativeBridge(resolvedHandle);
            }
        }

        // Only reached when no default path was found or it failed to load. TryLoad then receives
        // just the file name, not a path.
        NativeLibrarySearchPath.RegisterApplicationDirectory();

        if (!NativeLibrary.TryLoad(LibraryName, out var fallbackHandle))
        {
            throw new DllNotFoundException(
                $"Unable to locate native library '{LibraryName}'.");
        }

        return new PrivacyNativeBridge(fallbackHandle);
    }

    public void CreatePrivacyManager(string sessionId, string tenantId, string actorId)
    {
        EnsureNotDisposed();

        ArgumentNullException.ThrowIfNull(sessionId);
        ArgumentNullException.ThrowIfNull(tenantId);
        ArgumentNullException.ThrowIfNull(actorId);

        // Each string becomes a null-terminated UTF-8 copy in CoTaskMem. Each copy is released
        // only by FreeUtf8String.
        var sessionIdPtr = AllocateUtf8String(sessionId);
        var tenantIdPtr = AllocateUtf8String(tenantId);
        var actorIdPtr = AllocateUtf8String(actorId);

        // All three buffers are freed once the call returns, whether it succeeded or
        // ThrowIfNativeError threw. The pointers are therefore valid only for the duration of the
        // native call.
        try
        {
            var result = _createPrivacyManager(sessionIdPtr, tenantIdPtr, actorIdPtr);
            ThrowIfNativeError(result, nameof(CreatePrivacyManager));
        }
        finally
        {
            FreeUtf8String(sessionIdPtr);
            FreeUtf8String(tenantIdPtr);
            FreeUtf8String(actorIdPtr);
        }
    }

    public void SetPrivacyMode(
        string sessionId,
        string tenantId,
        string actorId,
        bool enabled)
    {
        EnsureNotDisposed();

        ArgumentNullException.ThrowIfNull(sessionId);
        ArgumentNullException.ThrowIfNull(tenantId);
        ArgumentNullException.ThrowIfNull(actorId);

        var sessionIdPtr = AllocateUtf8String(sessionId);
        var tenantIdPtr = AllocateUtf8String(tenantId);
        var actorIdPtr = AllocateUtf8String(actorId);

        try
        {
            var result = _setPrivacyMode(
                sessionIdPtr,
                tenantIdPtr,
                actorIdPtr,
                enabled ? 1 : 0);
            ThrowIfNativeError(result, nameof(SetPrivacyMode));
        }
        finally
        {
            FreeUtf8String(sessionIdPtr);
            FreeUtf8String(tenantIdPtr);
            FreeUtf8String(actorIdPtr);
        }
    }

    public void ApplyPrivacyWrite(string json)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(json);

        // The JSON text is not parsed or checked here; its UTF-8 bytes are passed as they are.
        var jsonPtr = AllocateUtf8String(json);

        try
        {
            var result = _applyPrivacyWrite(jsonPtr);
            ThrowIfNativeError(result, nameof(ApplyPrivacyWrite));
        }
        finally
        {
            FreeUtf8String(jsonPtr);
        }
    }

    public PrivacyMetrics QueryPrivacyMetrics()
    {
        EnsureNotDisposed();

        // Nine ulong fields give a 72-byte buffer. Memory from AllocHGlobal is not zeroed.
        var metricsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NdPrivacyMetrics>());

        try
        {
            // Writing a default struct first makes every field read back as 0 if the native call
            // does not write it. fDeleteOld is false because the buffer held no earlier struct.
            Marshal.StructureToPtr(new NdPrivacyMetrics(), metricsPtr, false);

            var result = _queryPrivacyMetrics(metricsPtr);
            ThrowIfNativeError(result, nameof(QueryPrivacyMetrics));

            // The values are copied out before the finally block frees the buffer.
            var metrics = Marshal.PtrToStructure<NdPrivacyMetrics>(metricsPtr);

            return new PrivacyMetrics(
                metrics.EnableSuccess,
                metrics.EnableFailure,
                metrics.DisableSuccess,
                metrics.DisableFailure,
                metrics.ReconcileSuccess,
                metrics.ReconcileFailure,
                metrics.RecoveryAttempts,
                metrics.RecoverySuccesses,
                metrics.RecoveryFailures);
        }
        finally
        {
            Marshal.FreeHGlobal(metricsPtr);
        }
    }

    public void Dispose()
    {
        // A second Dispose returns early. After the first, every public method throws
        // ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }

    /// <summary>
    /// The delegate type's UnmanagedFunctionPointer attribute sets the calling convention that the
    /// returned delegate uses for the export.
    /// </summary>
    private static TDelegate LoadFunction<TDelegate>(IntPtr libraryHandle, string name)
        where TDelegate : Delegate
    {
        var symbol = NativeLibrary.GetExport(libraryHandle, name);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(symbol);
    }

    private static void ThrowIfNativeError(int result, string operation)
    {
        // Zero means success. Any other status, for example 3 from SetPrivacyMode, throws with the
        // message "Native privacy bridge call 'SetPrivacyMode' failed with code 3."
        if (result == 0)
        {
            return;
        }

        throw new PrivacyNativeException(operation, result);
    }

    private static IntPtr AllocateUtf8String(string value)
    {
        return Marshal.StringToCoTaskMemUTF8(value);
    }

    private static void FreeUtf8String(IntPtr pointer)
    {
        // A zero pointer is skipped, so freeing is a no-op when nothing was allocated.
        if (pointer != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    private static string? ResolveDefaultLibraryPath()
    {
        var bundledPath = NativeLibrarySearchPath.FindBundledLibrary(LibraryName);
        if (bundledPath is not null)
        {
            return bundledPath;
        }

        // Only the build output under the application directory is searched, never its ancestors,
        // whose folders other users may write to. The first candidate file that exists wins.
        foreach (var path in EnumerateLibraryCandidates(NativeLibrarySearchPath.ApplicationDirectory))
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// The iterator is lazy, and ResolveDefaultLibraryPath stops at the first file that exists. For
    /// an application directory &lt;app&gt;, the first candidate is
    /// &lt;app&gt;\core-engine\target\release\normetec_rust_core.dll. If core-engine\target does
    /// not exist, nothing is yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateLibraryCandidates(string applicationDirectory)
    {
        var targetRoot = Path.Combine(applicationDirectory, "core-engine", "target");
        if (!Directory.Exists(targetRoot))
        {
            yield break;
        }

        yield return Path.Combine(targetRoot, "release", LibraryName);
        yield return Path.Combine(targetRoot, "release", "deps", LibraryName);
        yield return Path.Combine(targetRoot, "debug", LibraryName);
        yield return Path.Combine(targetRoot, "debug", "deps", LibraryName);

        // Each immediate subfolder of target, release and debug included, is tried with the same
        // four suffixes. The folders come in the order Directory.GetDirectories returns them, so
        // when two of them contain the file, the one found first wins.
        foreach (var buildDir in Directory.GetDirectories(targetRoot))
        {
            yield return Path.Combine(buildDir, "release", LibraryName);
            yield return Path.Combine(buildDir, "release", "deps", LibraryName);
            yield return Path.Combine(buildDir, "debug", LibraryName);
            yield return Path.Combine(buildDir, "debug", "deps", LibraryName);
        }
    }

    private void EnsureNotDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PrivacyNativeBridge));
        }
    }

    /// <summary>
    /// The field order and sizes must match the buffer the native function writes: nine 64-bit
    /// counters in sequence with no padding. A mismatch would shift every counter after the point
    /// where the layouts differ.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NdPrivacyMetrics
    {
        public readonly ulong EnableSuccess;
        public readonly ulong EnableFailure;
        public readonly ulong DisableSuccess;
        public readonly ulong DisableFailure;
        public readonly ulong ReconcileSuccess;
        public readonly ulong ReconcileFailure;
        public readonly ulong RecoveryAttempts;
        public readonly ulong RecoverySuccesses;
        public readonly ulong RecoveryFailures;
    }

    /// <summary>
    /// Each native entry point returns an int status that ThrowIfNativeError checks. String
    /// parameters are pointers to UTF-8 buffers owned by the caller.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreatePrivacyManagerDelegate(
        IntPtr sessionId,
        IntPtr tenantId,
        IntPtr actorId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetPrivacyModeDelegate(
        IntPtr sessionId,
        IntPtr tenantId,
        IntPtr actorId,
        int enabled);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ApplyPrivacyWriteDelegate(IntPtr jsonUtf8);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int QueryPrivacyMetricsDelegate(IntPtr metricsOut);
}

public sealed class PrivacyNativeException : Exception
{
    /// <summary>
    /// Holds the raw native status unchanged, so callers can branch on a specific code without
    /// parsing the message.
    /// </summary>
    public int ErrorCode { get; }

    public PrivacyNativeException(string operation, int errorCode)
        : base($"Native privacy bridge call '{operation}' failed with code {errorCode}.")
    {
        ErrorCode = errorCode;
    }
}
