/*
 * Loads the native engine library at run time, binds its exported C functions to delegates once in
 * the constructor, and exposes them as methods that marshal strings to UTF-8 buffers and back. A
 * caller gets a session handle from CreateSession, registers callbacks with StartSession, drives
 * signaling through the offer, answer and ICE methods, manages remote input with the input-session
 * calls, and ends with DestroySession, which drops the stored callbacks. H.264 frames use a
 * separate decoder handle from CreateH264Decoder. After Dispose every instance method throws
 * ObjectDisposedException.
 */
using System.Runtime.InteropServices;

namespace NormeTec.Desktop.Core.Interop;

public sealed class WebRtcNativeBridge : IDisposable
{
    /// <summary>
    /// Bare file name used for the bundled lookup, the build-output candidates and the final load
    /// by name.
    /// </summary>
    private const string LibraryName = "normetec_rust_core.dll";

    /// <summary>
    /// Never passed to NativeLibrary.Free in this class, so the delegates bound from it stay
    /// callable after Dispose.
    /// </summary>
    private readonly nint _libraryHandle;
    private readonly CreateSessionDelegate _createSession;
    private readonly StartSessionDelegate _startSession;
    private readonly DestroySessionDelegate _destroySession;
    private readonly StartInputSessionDelegate _startInputSession;
    private readonly SendInputPacketDelegate _sendInputPacket;
    private readonly AuthorizeInputSessionDelegate _authorizeInputSession;
    private readonly RevokeInputSessionDelegate _revokeInputSession;
    private readonly ExpireInputSessionDelegate _expireInputSession;
    private readonly DisconnectInputSessionDelegate _disconnectInputSession;
    private readonly HandleOfferDelegate _handleOffer;
    private readonly HandleAnswerDelegate _handleAnswer;
    private readonly HandleIceCandidateDelegate _handleIceCandidate;
    /// <summary>
    /// Typed as HandleIceCandidateDelegate because the export has the same shape: session handle
    /// and UTF-8 pointer in, int out.
    /// </summary>
    private readonly HandleIceCandidateDelegate? _setIceServers;
    private readonly CreateOfferDelegate _createOffer;
    private readonly GetLocalDescriptionDelegate _getLocalDescription;
    private readonly FreeStringDelegate _freeString;
    private readonly CreateH264DecoderDelegate _createH264Decoder;
    private readonly DestroyH264DecoderDelegate _destroyH264Decoder;
    private readonly DecodeH264Delegate _decodeH264;
    private readonly FreeH264BufferDelegate _freeH264Buffer;
    /// <summary>
    /// The callback delegates are stored per session handle until that session is destroyed, so
    /// they stay reachable while native code holds their function pointers; a collected delegate
    /// would leave the engine calling freed memory.
    /// </summary>
    private readonly Dictionary<nint, Delegate?[]> _sessionCallbacks = new();
    /// <summary>
    /// Set only by Dispose and checked by EnsureNotDisposed at the start of every other instance
    /// method.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Peer-connection states as the engine reports them through NativeConnectionStateCallback.
    /// </summary>
    public enum NativeConnectionState
    {
        /// <summary>
        /// These values must match the integers the engine passes as state; 0 and 1 have no name,
        /// so casting them yields an unnamed enum value.
        /// </summary>
        Connected = 2,
        Disconnected = 3,
        Failed = 4,
        Closed = 5
    }

    private WebRtcNativeBridge(nint libraryHandle)
    {
        // Each LoadFunction call throws if its export is missing, so a library lacking any
        // required symbol fails here and no instance is created.
        _libraryHandle = libraryHandle;
        _createSession = LoadFunction<CreateSessionDelegate>(libraryHandle, "nd_webrtc_create_session");
        _startSession = LoadFunction<StartSessionDelegate>(libraryHandle, "nd_webrtc_start_session");
        _destroySession = LoadFunction<DestroySessionDelegate>(libraryHandle, "nd_webrtc_destroy_session");
        _startInputSession = LoadFunction<StartInputSessionDelegate>(libraryHandle, "nd_webrtc_start_input_session");
        _sendInputPacket = LoadFunction<SendInputPacketDelegate>(libraryHandle, "nd_webrtc_send_input_packet");
        _authorizeInputSession = LoadFunction<AuthorizeInputSessionDelegate>(libraryHandle, "nd_webrtc_authorize_input_session");
        _revokeInputSession = LoadFunction<RevokeInputSessionDelegate>(libraryHandle, "nd_webrtc_revoke_input_session");
        _expireInputSession = LoadFunction<ExpireInputSessionDelegate>(libraryHandle, "nd_webrtc_expire_input_session");
        _disconnectInputSession = LoadFunction<DisconnectInputSessionDelegate>(libraryHandle, "nd_webrtc_disconnect_input_session");
        _handleOffer = LoadFunction<HandleOfferDelegate>(libraryHandle, "nd_webrtc_handle_offer");
        _handleAnswer = LoadFunction<HandleAnswerDelegate>(libraryHandle, "nd_webrtc_handle_answer");
        _handleIceCandidate = LoadFunction<HandleIceCandidateDelegate>(libraryHandle, "nd_webrtc_handle_ice_candidate");
        // nd_webrtc_set_ice_servers is optional; when it is not exported the delegate stays null
        _setIceServers = NativeLibrary.TryGetExport(libraryHandle, "nd_webrtc_set_ice_servers", out var setIceFn)
            ? Marshal.GetDelegateForFunctionPointer<HandleIceCandidateDelegate>(setIceFn)
            : null;
        _createOffer = LoadFunction<CreateOfferDelegate>(libraryHandle, "nd_webrtc_create_offer");
        _getLocalDescription = LoadFunction<GetLocalDescriptionDelegate>(libraryHandle, "nd_webrtc_get_local_description");
        _freeString = LoadFunction<FreeStringDelegate>(libraryHandle, "nd_webrtc_free_string");
        _createH264Decoder = LoadFunction<CreateH264DecoderDelegate>(libraryHandle, "nd_h264_decoder_create");
        _destroyH264Decoder = LoadFunction<DestroyH264DecoderDelegate>(libraryHandle, "nd_h264_decoder_destroy");
        _decodeH264 = LoadFunction<DecodeH264Delegate>(libraryHandle, "nd_h264_decoder_decode");
        _freeH264Buffer = LoadFunction<FreeH264BufferDelegate>(libraryHandle, "nd_h264_decoder_free_rgba");
    }

    /// <summary>
    /// There are three load routes. An explicit path must exist and never falls back. Without one,
    /// the resolved default path is tried, then a load by bare name after the application directory
    /// is registered. Only Windows is accepted.
    /// </summary>
    public static WebRtcNativeBridge Load(string? libraryPath = null)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("WebRTC native bridge is supported only on Windows.");
        }

        nint libraryHandle;
        if (!string.IsNullOrWhiteSpace(libraryPath))
        {
            // Relative paths resolve against the current working directory, so the existence check
            // and the load use the same absolute path.
            libraryPath = Path.GetFullPath(libraryPath);
            if (!File.Exists(libraryPath))
            {
                throw new DllNotFoundException($"Native library not found at '{libraryPath}'.");
            }

            NativeLibrarySearchPath.RegisterDirectory(Path.GetDirectoryName(libraryPath));

            if (!NativeLibrary.TryLoad(libraryPath, out libraryHandle))
            {
                throw new DllNotFoundException($"Unable to load native library from path '{libraryPath}'.");
            }
        }
        else
        {
            var defaultPath = ResolveDefaultLibraryPath();
            if (defaultPath is not null)
            {
                NativeLibrarySearchPath.RegisterDirectory(Path.GetDirectoryName(defaultPath));
                // A default path that exists but fails to load is not fatal; control falls through
                // to the load by name.
                if (NativeLibrary.TryLoad(defaultPath, out libraryHandle))
                {
                    return new WebRtcNativeBridge(libraryHandle);
                }
            }

            NativeLibrarySearchPath.RegisterApplicationDirectory();
            if (!NativeLibrary.TryLoad(LibraryName, out libraryHandle))
            {
                throw new DllNotFoundException($"Unable to locate native library '{LibraryName}'.");
            }
        }

        return new WebRtcNativeBridge(libraryHandle);
    }

    /// <summary>
    /// Returns the engine's raw handle unchecked; a zero result reaches the caller as is.
    /// </summary>
    public nint CreateSession()
    {
        EnsureNotDisposed();
        return _createSession();
    }

    /// <summary>
    /// Callbacks are dropped only after the native destroy call returns, so they stay reachable
    /// through teardown; the entry is removed whatever code comes back.
    /// </summary>
    public int DestroySession(nint sessionHandle)
    {
        EnsureNotDisposed();
        var result = _destroySession(sessionHandle);
        lock (_sessionCallbacks)
        {
            _sessionCallbacks.Remove(sessionHandle);
        }

        return result;
    }

    /// <summary>
    /// Starts the outbound WebRTC connection.
    /// </summary>
    /// <param name="sendVideo">
    /// Pass <c>true</c> so the native side sends video from this peer;
    /// <c>false</c> (the default) for a peer that only receives.
    /// </param>
    public int StartSession(
        nint sessionHandle,
        nint userData,
        NativeConnectionStateCallback? connectionStateCallback,
        NativeH264SampleCallback? h264SampleCallback,
        NativeAudioSampleCallback? audioSampleCallback,
        NativeErrorCallback? errorCallback,
        bool sendVideo = false)
    {
        EnsureNotDisposed();

        // Each session keeps its own callbacks, so starting another one does not release them.
        lock (_sessionCallbacks)
        {
            // Restarting the same handle replaces its array, releasing this class's references to
            // the earlier delegates; all four slots are stored, nulls included.
            _sessionCallbacks[sessionHandle] = [connectionStateCallback, h264SampleCallback, audioSampleCallback, errorCallback];
        }

        // A null callback is passed as a zero pointer, and sendVideo becomes 1 or 0, the int the
        // native signature expects.
        return _startSession(
            sessionHandle,
            userData,
            connectionStateCallback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(connectionStateCallback),
            h264SampleCallback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(h264SampleCallback),
            audioSampleCallback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(audioSampleCallback),
            errorCallback is null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(errorCallback),
            sendVideo ? 1 : 0);
    }

    public int StartInputSession(
        nint sessionHandle,
        string tenantId,
        string sessionId,
        string actorId,
        ulong pollIntervalMs)
    {
        EnsureNotDisposed();

        // Null arguments become empty strings, each copied into its own UTF-8 buffer; these are
        // valid only for the call and are freed in finally once it returns or throws.
        var tenantPtr = Marshal.StringToCoTaskMemUTF8(tenantId ?? string.Empty);
        var sessionPtr = Marshal.StringToCoTaskMemUTF8(sessionId ?? string.Empty);
        var actorPtr = Marshal.StringToCoTaskMemUTF8(actorId ?? string.Empty);
        try
        {
            return _startInputSession(sessionHandle, tenantPtr, sessionPtr, actorPtr, pollIntervalMs);
        }
        finally
        {
            if (tenantPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(tenantPtr);
            }

            if (sessionPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(sessionPtr);
            }

            if (actorPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(actorPtr);
            }
        }
    }

    public int SendInputPacket(nint sessionHandle, string payload)
    {
        EnsureNotDisposed();

        // Same rule as StartInputSession: a null payload is sent as an empty UTF-8 string and
        // freed once the call returns.
        var payloadPtr = Marshal.StringToCoTaskMemUTF8(payload ?? string.Empty);
        try
        {
            return _sendInputPacket(sessionHandle, payloadPtr);
        }
        finally
        {
            if (payloadPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(payloadPtr);
            }
        }
    }

    /// <summary>
    /// Marshals the same three identifiers as StartInputSession without a poll interval and returns
    /// the engine's code unchanged.
    /// </summary>
    public int AuthorizeInputSession(
        nint sessionHandle,
        string tenantId,
        string sessionId,
        string actorId)
    {
        EnsureNotDisposed();

        var tenantPtr = Marshal.StringToCoTaskMemUTF8(tenantId ?? string.Empty);
        var sessionPtr = Marshal.StringToCoTaskMemUTF8(sessionId ?? string.Empty);
        var actorPtr = Marshal.StringToCoTaskMemUTF8(actorId ?? string.Empty);
        try
        {
            return _authorizeInputSession(sessionHandle, tenantPtr, sessionPtr, actorPtr);
        }
        finally
        {
            if (tenantPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(tenantPtr);
            }

            if (sessionPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(sessionPtr);
            }

            if (actorPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(actorPtr);
            }
        }
    }

    /// <summary>
    /// RevokeInputSession and ExpireInputSession take the same tenant and session pair and differ
    /// only in the export they call.
    /// </summary>
    public int RevokeInputSession(
        nint sessionHandle,
        string tenantId,
        string sessionId)
    {
        EnsureNotDisposed();

        var tenantPtr = Marshal.StringToCoTaskMemUTF8(tenantId ?? string.Empty);
        var sessionPtr = Marshal.StringToCoTaskMemUTF8(sessionId ?? string.Empty);
        try
        {
            return _revokeInputSession(sessionHandle, tenantPtr, sessionPtr);
        }
        finally
        {
            if (tenantPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(tenantPtr);
            }

            if (sessionPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(sessionPtr);
            }
        }
    }

    public int ExpireInputSession(
        nint sessionHandle,
        string tenantId,
        string sessionId)
    {
        EnsureNotDisposed();

        var tenantPtr = Marshal.StringToCoTaskMemUTF8(tenantId ?? string.Empty);
        var sessionPtr = Marshal.StringToCoTaskMemUTF8(sessionId ?? string.Empty);
        try
        {
            return _expireInputSession(sessionHandle, tenantPtr, sessionPtr);
        }
        finally
        {
            if (tenantPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(tenantPtr);
            }

            if (sessionPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(sessionPtr);
            }
        }
    }

    /// <summary>
    /// Takes only the handle, so nothing is marshalled.
    /// </summary>
    public int DisconnectInputSession(nint sessionHandle)
    {
        EnsureNotDisposed();
        return _disconnectInputSession(sessionHandle);
    }

    /// <summary>
    /// The offer, answer and ICE methods share InvokeUtf8StringFunction, which also throws
    /// ArgumentException for a zero session handle.
    /// </summary>
    public int HandleOffer(nint sessionHandle, string payload)
    {
        EnsureNotDisposed();
        return InvokeUtf8StringFunction(_handleOffer, sessionHandle, payload);
    }

    public int HandleAnswer(nint sessionHandle, string payload)
    {
        EnsureNotDisposed();
        return InvokeUtf8StringFunction(_handleAnswer, sessionHandle, payload);
    }

    public int HandleIceCandidate(nint sessionHandle, string payload)
    {
        EnsureNotDisposed();
        return InvokeUtf8StringFunction(_handleIceCandidate, sessionHandle, payload);
    }

    /// <summary>
    /// Sets custom STUN/TURN servers from a JSON payload.
    /// Returns false if the export is not available in the loaded DLL version.
    /// </summary>
    public bool SetIceServers(nint sessionHandle, string iceServersJson)
    {
        // Example: if the export is present and native returns 0, the result is true; a non-zero
        // code such as 1 gives false, the same answer as a library without the export.
        EnsureNotDisposed();
        if (_setIceServers is null)
            return false;
        return InvokeUtf8StringFunction(_setIceServers, sessionHandle, iceServersJson) == 0;
    }

    /// <summary>
    /// Returns null for a zero pointer; otherwise copies the text into a managed string and hands
    /// the native buffer back through _freeString in finally, so it is released even if conversion
    /// throws.
    /// </summary>
    public string? CreateOffer(nint sessionHandle)
    {
        EnsureNotDisposed();

        var ptr = _createOffer(sessionHandle);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            _freeString(ptr);
        }
    }

    /// <summary>
    /// Same copy-then-free pattern as CreateOffer, applied to the session's local description.
    /// </summary>
    public string? GetLocalDescription(nint sessionHandle)
    {
        EnsureNotDisposed();

        var ptr = _getLocalDescription(sessionHandle);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(ptr);
        }
        finally
        {
            _freeString(ptr);
        }
    }

    /// <summary>
    /// Passes the pointer straight to the engine's string release export; CreateOffer and
    /// GetLocalDescription already do this for their own results and never expose their pointers.
    /// </summary>
    public void FreeString(nint stringPtr)
    {
        EnsureNotDisposed();
        _freeString(stringPtr);
    }

    public nint CreateH264Decoder()
    {
        EnsureNotDisposed();
        return _createH264Decoder();
    }

    public int DestroyH264Decoder(nint decoderHandle)
    {
        EnsureNotDisposed();
        return _destroyH264Decoder(decoderHandle);
    }

    /// <summary>
    /// Copies the frame into a temporary unmanaged buffer, decodes it and frees that buffer. The
    /// returned rgbaPtr and rgbaLength describe native memory this method does not free, and that
    /// pair matches what FreeH264Buffer takes.
    /// </summary>
    public int DecodeH264(
        nint decoderHandle,
        byte[] data,
        out uint width,
        out uint height,
        out nint rgbaPtr,
        out nuint rgbaLength)
    {
        EnsureNotDisposed();

        if (decoderHandle == IntPtr.Zero)
        {
            throw new ArgumentException("Invalid decoder handle.", nameof(decoderHandle));
        }

        width = 0;
        height = 0;
        rgbaPtr = IntPtr.Zero;
        rgbaLength = 0;

        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        var payloadPtr = IntPtr.Zero;
        try
        {
            // The allocation happens even for an empty array, but the copy is skipped, so a
            // zero-length frame reaches the engine with length 0. Example: a 1,500-byte frame
            // allocates and copies 1,500 bytes.
            payloadPtr = Marshal.AllocCoTaskMem(data.Length);
            if (data.Length > 0)
            {
                Marshal.Copy(data, 0, payloadPtr, data.Length);
            }

            return _decodeH264(decoderHandle, payloadPtr, (nuint)data.Length, out width, out height, out rgbaPtr, out rgbaLength);
        }
        finally
        {
            if (payloadPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(payloadPtr);
            }
        }
    }

    public void FreeH264Buffer(nint buffer, nuint length)
    {
        EnsureNotDisposed();
        _freeH264Buffer(buffer, length);
    }

    /// <summary>
    /// Only sets the flag. Native sessions and stored callbacks are left as they are, and a second
    /// call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // The native library is deliberately not unloaded from managed dispose.
    }

    private static TDelegate LoadFunction<TDelegate>(nint libraryHandle, string name)
        where TDelegate : Delegate
    {
        // NativeLibrary.GetExport throws when the name is absent; this is how required exports are
        // enforced.
        var address = NativeLibrary.GetExport(libraryHandle, name);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
    }

    /// <summary>
    /// Accepts any two-argument delegate. DynamicInvoke calls it through reflection and unboxes the
    /// result, so the target must return int.
    /// </summary>
    private static int InvokeUtf8StringFunction(Delegate function, nint sessionHandle, string payload)
    {
        if (sessionHandle == IntPtr.Zero)
        {
            throw new ArgumentException("Invalid session handle.", nameof(sessionHandle));
        }

        var payloadPtr = Marshal.StringToCoTaskMemUTF8(payload ?? string.Empty);
        try
        {
            return (int)function.DynamicInvoke(sessionHandle, payloadPtr)!;
        }
        finally
        {
            if (payloadPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(payloadPtr);
            }
        }
    }

    /// <summary>
    /// Prefers a bundled copy; otherwise picks the most recently written build output. Example: a
    /// release copy written at 10:00 and a debug copy at 10:05 yields the debug one.
    /// </summary>
    private static string? ResolveDefaultLibraryPath()
    {
        var bundled = NativeLibrarySearchPath.FindBundledLibrary(LibraryName);
        if (bundled is not null)
        {
            return bundled;
        }

        // Only the build output under the app directory is searched, never its ancestors, whose
        // folders other users may write to.
        var match = EnumerateLibraryCandidates(NativeLibrarySearchPath.ApplicationDirectory)
            .Where(File.Exists)
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        return match?.FullName;
    }

    private static IEnumerable<string> EnumerateLibraryCandidates(string applicationDirectory)
    {
        var targetRoot = Path.Combine(applicationDirectory, "core-engine", "target");
        // Without core-engine/target under this folder nothing is produced.
        if (!Directory.Exists(targetRoot))
        {
            yield break;
        }

        yield return Path.Combine(targetRoot, "release", LibraryName);
        yield return Path.Combine(targetRoot, "release", "deps", LibraryName);
        yield return Path.Combine(targetRoot, "debug", LibraryName);
        yield return Path.Combine(targetRoot, "debug", "deps", LibraryName);

        // Each immediate subfolder of target is probed with the same four suffixes. This includes
        // folders named release or debug, and the caller's File.Exists filter drops the
        // nonexistent paths that result.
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
            throw new ObjectDisposedException(nameof(WebRtcNativeBridge));
        }
    }

    /// <summary>
    /// All exports use Cdecl. Every nint string argument is a null-terminated UTF-8 buffer built by
    /// StringToCoTaskMemUTF8 in the methods above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AuthorizeInputSessionDelegate(
        nint sessionHandle,
        nint tenantId,
        nint sessionId,
        nint actorId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateH264DecoderDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateOfferDelegate(nint sessionHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateSessionDelegate();

    /// <summary>
    /// length is the byte count of payload; the engine writes the four trailing outputs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecodeH264Delegate(
        nint decoderHandle,
        nint payload,
        nuint length,
        out uint width,
        out uint height,
        out nint rgbaPtr,
        out nuint rgbaLength);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DestroyH264DecoderDelegate(nint decoderHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DestroySessionDelegate(nint sessionHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DisconnectInputSessionDelegate(nint sessionHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ExpireInputSessionDelegate(
        nint sessionHandle,
        nint tenantId,
        nint sessionId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeH264BufferDelegate(nint buffer, nuint length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeStringDelegate(nint stringPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetLocalDescriptionDelegate(nint sessionHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int HandleAnswerDelegate(nint sessionHandle, nint payload);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int HandleIceCandidateDelegate(nint sessionHandle, nint payload);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int HandleOfferDelegate(nint sessionHandle, nint payload);

    /// <summary>
    /// Public callback types given to StartSession. Pointer arguments such as message and data
    /// arrive as raw addresses, not marshalled strings or arrays.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeConnectionStateCallback(nint userData, int state, nint message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeH264SampleCallback(nint userData, nint data, nuint len, ulong timestampUs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeAudioSampleCallback(
        nint userData,
        nint data,
        nuint len,
        uint sampleRate,
        byte channels,
        ulong timestampUs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NativeErrorCallback(nint userData, int code, nint message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RevokeInputSessionDelegate(
        nint sessionHandle,
        nint tenantId,
        nint sessionId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SendInputPacketDelegate(nint sessionHandle, nint payload);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StartInputSessionDelegate(
        nint sessionHandle,
        nint tenantId,
        nint sessionId,
        nint actorId,
        ulong pollIntervalMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StartSessionDelegate(
        nint sessionHandle,
        nint userData,
        nint connectionStateCallback,
        nint h264SampleCallback,
        nint audioSampleCallback,
        nint errorCallback,
        int sendVideo);
}
