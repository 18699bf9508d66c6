/*
 * Drives one native WebRTC peer connection through WebRtcNativeBridge and turns its callbacks into
 * .NET events. StartAsync creates the native session, optionally applies ICE servers and registers
 * four callback delegates. Offer, answer and candidate payloads and input packets then go to that
 * session handle. Incoming H.264 samples are copied, counted, raised, decoded lazily and rendered,
 * and PCM audio goes to a lazily built AudioSink. The input-sending methods need StartInputSession
 * to succeed first; it stores the identity and resets the sequence stamped on each packet.
 * StopAsync and Dispose release the native session, decoder and sink.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using NormeTec.Desktop.Core.Audio;
using NormeTec.Desktop.Core.Diagnostics;
using NormeTec.Desktop.Core.Interop;

namespace NormeTec.Desktop.Core.WebRtc;

public sealed class WebRtcSession : IWebRtcSession
{
    /// <summary>
    /// Null off Windows unless a bridge is injected. StartAsync then only changes State, and most
    /// native-backed methods throw InvalidOperationException.
    /// </summary>
    private readonly WebRtcNativeBridge? _bridge;
    private nint _sessionHandle;
    private H264Decoder? _h264Decoder;
    /// <summary>
    /// The callback delegates are kept in fields so the garbage collector cannot reclaim them while
    /// native code still holds their function pointers.
    /// </summary>
    private WebRtcNativeBridge.NativeConnectionStateCallback? _nativeConnectionStateCallback;
    private WebRtcNativeBridge.NativeH264SampleCallback? _nativeH264SampleCallback;
    private WebRtcNativeBridge.NativeAudioSampleCallback? _nativeAudioSampleCallback;
    private WebRtcNativeBridge.NativeErrorCallback? _nativeErrorCallback;
    /// <summary>
    /// Created inside the native audio callback and read or disposed from other methods, hence
    /// volatile.
    /// </summary>
    private volatile AudioSink? _audioSink;
    private string? _inputTenantId;
    private string? _inputSessionId;
    private string? _inputActorId;
    /// <summary>
    /// Incremented atomically for each packet and reset to zero whenever the input identity is set
    /// or cleared, so the first packet after StartInputSession carries sequence 1.
    /// </summary>
    private long _inputSequence;
    private long _receivedFrameCount;
    private bool _sendsVideo;
    private bool _disposed;
    private bool _isAudioMuted;

    public WebRtcSession(WebRtcNativeBridge? bridge = null)
    {
        _bridge = bridge ?? (OperatingSystem.IsWindows() ? WebRtcNativeBridge.Load() : null);
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic on 32-bit processes.
    /// </summary>
    public long ReceivedFrameCount => Interlocked.Read(ref _receivedFrameCount);

    public WebRtcConnectionState State { get; private set; }

    public event Action<int, string>? ConnectionStateChanged;

    public event Action<byte[], ulong>? H264SampleReceived;

    public event Action<DecodedVideoFrame>? DecodedVideoFrameReceived;

    public event Action<int, string>? ErrorOccurred;

    /// <summary>Receives decoded PCM audio chunks (payload, sampleRate, channels) for local playback.</summary>
    public event Action<byte[], int, int>? AudioSampleReceived;

    /// <summary>
    /// When set, decoded H264 frames are also rendered into this surface.
    /// WebRtcSession invokes Render on the native callback thread.
    /// </summary>
    public IDecodedVideoFrameSurface? VideoFrameSurface { get; set; }

    /// <summary>
    /// Tenant STUN/TURN servers as a JSON array, fed to the native peer connection.
    /// Set by callers before starting a session; when empty native side keeps its
    /// built-in STUN default.
    /// </summary>
    public string? IceServersJson { get; set; }

    /// <summary>
    /// An existing handle is reused, so a second call does not create another native session. State
    /// becomes Connected as soon as native start returns; the real peer state arrives later through
    /// OnNativeConnectionState.
    /// </summary>
    public Task StartAsync(bool sendsVideo = false)
    {
        ThrowIfDisposed();
        _sendsVideo = sendsVideo;
        State = WebRtcConnectionState.Connecting;

        if (_bridge is not null)
        {
            if (_sessionHandle == IntPtr.Zero)
            {
                _sessionHandle = _bridge.CreateSession();
            }

            // Applied only when the JSON is non-blank and a handle exists. A false return is
            // logged, and the native default stays in use.
            if (!string.IsNullOrWhiteSpace(IceServersJson) && _sessionHandle != IntPtr.Zero)
            {
                var iceApplied = _bridge.SetIceServers(_sessionHandle, IceServersJson);
                RuntimeDiagnostics.Write("ICE", iceApplied
                    ? "STUN/TURN servers applied to native session"
                    : "Native library did not accept ICE servers (rebuild normetec_rust_core.dll); using default STUN");
            }

            _nativeConnectionStateCallback = OnNativeConnectionState;
            _nativeH264SampleCallback = OnNativeH264Sample;
            _nativeAudioSampleCallback = OnNativeAudioSample;
            _nativeErrorCallback = OnNativeError;

            // The user-data pointer is zero because the handlers are instance methods and reach
            // this object without it.
            var result = _bridge.StartSession(
                _sessionHandle,
                IntPtr.Zero,
                _nativeConnectionStateCallback,
                _nativeH264SampleCallback,
                _nativeAudioSampleCallback,
                _nativeErrorCallback,
                sendsVideo);
            // On failure State stays Connecting and the exception reaches the caller.
            if (result != 0)
            {
                throw new InvalidOperationException($"Failed to start native WebRTC session (result {result}).");
            }

            RuntimeDiagnostics.Write("WEBRTC", $"PeerConnection created and native session started (sendsVideo={sendsVideo})");
        }

        // When there is no bridge this line is reached directly, so State becomes Connected with
        // no native session.
        State = WebRtcConnectionState.Connected;
        return Task.CompletedTask;
    }

    public bool IsAudioMuted
    {
        get => _isAudioMuted;
        set
        {
            // The flag is stored even without a sink, so a sink created later by
            // OnNativeAudioSample starts with the same mute state.
            _isAudioMuted = value;
            if (_audioSink != null)
            {
                _audioSink.IsMuted = value;
            }
        }
    }

    /// <summary>
    /// Returns the native status code. Only a zero result records the identity and resets the
    /// sequence, so a failed start keeps any earlier identity.
    /// </summary>
    public int StartInputSession(
        string tenantId,
        string sessionId,
        string actorId,
        ulong pollIntervalMs = 16)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var result = _bridge.StartInputSession(_sessionHandle, tenantId, sessionId, actorId, pollIntervalMs);
        if (result == 0)
        {
            _inputTenantId = tenantId;
            _inputSessionId = sessionId;
            _inputActorId = actorId;
            _inputSequence = 0;
        }

        return result;
    }

    /// <summary>
    /// Forwards to native code and returns its code without touching the stored identity or
    /// sequence.
    /// </summary>
    public int AuthorizeInputSession(string tenantId, string sessionId, string actorId)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        return _bridge.AuthorizeInputSession(_sessionHandle, tenantId, sessionId, actorId);
    }

    /// <summary>
    /// Forwards only; the stored identity and sequence stay as they are.
    /// </summary>
    public int RevokeInputSession(string tenantId, string sessionId)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        return _bridge.RevokeInputSession(_sessionHandle, tenantId, sessionId);
    }

    /// <summary>
    /// Forwards only, like RevokeInputSession.
    /// </summary>
    public int ExpireInputSession(string tenantId, string sessionId)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        return _bridge.ExpireInputSession(_sessionHandle, tenantId, sessionId);
    }

    public int DisconnectInputSession()
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        // The local identity is cleared whatever the native result, so later send calls throw
        // until StartInputSession succeeds again.
        var result = _bridge.DisconnectInputSession(_sessionHandle);
        _inputTenantId = null;
        _inputSessionId = null;
        _inputActorId = null;
        _inputSequence = 0;
        return result;
    }

    /// <summary>
    /// Needs both a started session and a started input session. Default System.Text.Json options
    /// keep PascalCase names, giving for example
    /// {"TenantId":…,"Sequence":1,"Event":{"Mouse":{"Move":{"X":10,"Y":20}}}}.
    /// </summary>
    public int SendMouseMove(int x, int y)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        if (string.IsNullOrWhiteSpace(_inputTenantId) ||
            string.IsNullOrWhiteSpace(_inputSessionId) ||
            string.IsNullOrWhiteSpace(_inputActorId))
        {
            throw new InvalidOperationException("Input session has not been started.");
        }

        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Mouse = new
                    {
                        Move = new { X = x, Y = y }
                    }
                }
            });

        return _bridge.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// A move to (x, y) is sent first, reusing its checks, so one call uses two sequence numbers.
    /// The move's return code is dropped, and only the button packet's code is returned.
    /// </summary>
    public int SendMouseDown(string button, int x, int y)
    {
        SendMouseMove(x, y);
        // Names are matched case-insensitively, and any unknown name, such as "back", becomes
        // Left.
        var buttonStr = button.ToLowerInvariant() switch
        {
            "left" => "Left",
            "right" => "Right",
            "middle" => "Middle",
            "x1" => "X1",
            "x2" => "X2",
            _ => "Left"
        };
        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Mouse = new { ButtonDown = buttonStr }
                }
            });

        // The null-forgiving operator relies on SendMouseMove having already thrown if the bridge
        // or handle were missing.
        return _bridge!.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// Mirrors SendMouseDown with a ButtonUp event: a move first, then the button packet.
    /// </summary>
    public int SendMouseUp(string button, int x, int y)
    {
        SendMouseMove(x, y);
        var buttonStr = button.ToLowerInvariant() switch
        {
            "left" => "Left",
            "right" => "Right",
            "middle" => "Middle",
            "x1" => "X1",
            "x2" => "X2",
            _ => "Left"
        };
        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Mouse = new { ButtonUp = buttonStr }
                }
            });

        return _bridge!.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// A move, then a wheel packet with the deltas passed through unscaled; two sequence numbers
    /// per call.
    /// </summary>
    public int SendMouseWheel(int deltaX, int deltaY, int x, int y)
    {
        SendMouseMove(x, y);
        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Mouse = new
                    {
                        Wheel = new { DeltaX = deltaX, DeltaY = deltaY }
                    }
                }
            });

        return _bridge!.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// Sends no pointer move. The virtual key and scan code go as given, and the scan code defaults
    /// to 0.
    /// </summary>
    public int SendKeyDown(ushort virtualKey, ushort scanCode = 0)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        if (string.IsNullOrWhiteSpace(_inputTenantId) ||
            string.IsNullOrWhiteSpace(_inputSessionId) ||
            string.IsNullOrWhiteSpace(_inputActorId))
        {
            throw new InvalidOperationException("Input session has not been started.");
        }

        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Keyboard = new
                    {
                        KeyDown = new { VirtualKey = virtualKey, ScanCode = scanCode }
                    }
                }
            });

        return _bridge.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// Same checks and packet shape as SendKeyDown, with KeyUp as the event name.
    /// </summary>
    public int SendKeyUp(ushort virtualKey, ushort scanCode = 0)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        if (string.IsNullOrWhiteSpace(_inputTenantId) ||
            string.IsNullOrWhiteSpace(_inputSessionId) ||
            string.IsNullOrWhiteSpace(_inputActorId))
        {
            throw new InvalidOperationException("Input session has not been started.");
        }

        var sequence = Interlocked.Increment(ref _inputSequence);
        var packet = JsonSerializer.Serialize(
            new
            {
                TenantId = _inputTenantId,
                SessionId = _inputSessionId,
                ActorId = _inputActorId,
                Sequence = sequence,
                Event = new
                {
                    Keyboard = new
                    {
                        KeyUp = new { VirtualKey = virtualKey, ScanCode = scanCode }
                    }
                }
            });

        return _bridge.SendInputPacket(_sessionHandle, packet);
    }

    /// <summary>
    /// Serializes the caller's object as is. It adds no tenant, session, actor or sequence, and it
    /// does not require StartInputSession.
    /// </summary>
    public int SendInputPacket(object inputEvent)
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var payload = JsonSerializer.Serialize(inputEvent);
        return _bridge.SendInputPacket(_sessionHandle, payload);
    }

    public string CreateOffer()
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var offer = _bridge.CreateOffer(_sessionHandle);
        if (string.IsNullOrWhiteSpace(offer))
        {
            throw new InvalidOperationException("Failed to create WebRTC offer.");
        }

        // Logs whether the SDP has a video media section.
        RuntimeDiagnostics.Write("HOST", $"native offer created; contains m=video: {offer.Contains("m=video", StringComparison.Ordinal)}");
        return offer;
    }

    /// <summary>
    /// Returns null instead of throwing when there is no bridge, no session or a blank offer, but
    /// still throws ObjectDisposedException after disposal.
    /// </summary>
    public string? CreateOfferOrNull()
    {
        ThrowIfDisposed();
        var offer = _bridge is null || _sessionHandle == IntPtr.Zero ? null : _bridge.CreateOffer(_sessionHandle);
        return string.IsNullOrWhiteSpace(offer) ? null : offer;
    }

    public string GetLocalDescription()
    {
        ThrowIfDisposed();
        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var description = _bridge.GetLocalDescription(_sessionHandle);
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new InvalidOperationException("Local description is not available.");
        }

        return description;
    }

    /// <summary>
    /// A blank payload returns before the session check, so it succeeds even when no session
    /// exists. The work runs synchronously, and the returned Task is already complete.
    /// </summary>
    public Task HandleOfferAsync(string payload)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Task.CompletedTask;
        }

        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var result = _bridge.HandleOffer(_sessionHandle, payload);
        if (result != 0)
        {
            throw new InvalidOperationException($"Failed to handle native WebRTC offer (result {result}).");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same order as HandleOfferAsync: blank payloads are ignored before the session check.
    /// </summary>
    public Task HandleAnswerAsync(string payload)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Task.CompletedTask;
        }

        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var result = _bridge.HandleAnswer(_sessionHandle, payload);
        if (result != 0)
        {
            throw new InvalidOperationException($"Failed to handle native WebRTC answer (result {result}).");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same order as HandleOfferAsync: blank payloads are ignored before the session check.
    /// </summary>
    public Task HandleIceCandidateAsync(string payload)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(payload))
        {
            return Task.CompletedTask;
        }

        if (_bridge is null || _sessionHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("WebRTC session has not been started.");
        }

        var result = _bridge.HandleIceCandidate(_sessionHandle, payload);
        if (result != 0)
        {
            throw new InvalidOperationException($"Failed to handle native WebRTC ICE candidate (result {result}).");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The disposal check runs in this non-async wrapper, so ObjectDisposedException reaches the
    /// caller directly instead of being stored in the Task.
    /// </summary>
    public Task ReconnectAsync()
    {
        ThrowIfDisposed();
        return ReconnectCoreAsync();
    }

    private async Task ReconnectCoreAsync()
    {
        // Reconnecting lasts only until StopAsync sets Disconnected. The restart reuses the last
        // sendsVideo flag, and it applies IceServersJson again because StartAsync reads it on
        // every start.
        State = WebRtcConnectionState.Reconnecting;
        await StopAsync();
        await StartAsync(_sendsVideo);
    }

    /// <summary>
    /// Leaves the object reusable: the handle is zeroed so StartAsync creates a new native session.
    /// Event subscribers stay attached.
    /// </summary>
    public Task StopAsync()
    {
        ThrowIfDisposed();
        if (_bridge is not null && _sessionHandle != IntPtr.Zero)
        {
            _bridge.DestroySession(_sessionHandle);
            _sessionHandle = IntPtr.Zero;
        }

        _inputTenantId = null;
        _inputSessionId = null;
        _inputActorId = null;
        _inputSequence = 0;
        // The sink and decoder are dropped so the next session rebuilds them lazily, taking the
        // new stream's sample rate and channel count.
        _audioSink?.Dispose();
        _audioSink = null;

        _h264Decoder?.Dispose();
        _h264Decoder = null;

        State = WebRtcConnectionState.Disconnected;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Safe to call more than once. It releases the same resources as StopAsync but leaves the
    /// input fields untouched. Afterwards, every method guarded by ThrowIfDisposed throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_bridge is not null && _sessionHandle != IntPtr.Zero)
        {
            _bridge.DestroySession(_sessionHandle);
            _sessionHandle = IntPtr.Zero;
        }

        _audioSink?.Dispose();
        _audioSink = null;

        _h264Decoder?.Dispose();
        _h264Decoder = null;

        State = WebRtcConnectionState.Disposed;
    }

    /// <summary>
    /// Other native state values leave State unchanged but are still logged and raised with their
    /// raw integer. A null message becomes an empty string.
    /// </summary>
    private void OnNativeConnectionState(IntPtr userData, int state, IntPtr message)
    {
        var messageText = Marshal.PtrToStringUTF8(message) ?? string.Empty;

        if (state == (int)WebRtcNativeBridge.NativeConnectionState.Connected)
        {
            State = WebRtcConnectionState.Connected;
        }
        else if (state == (int)WebRtcNativeBridge.NativeConnectionState.Failed)
        {
            State = WebRtcConnectionState.Failed;
        }
        else if (state == (int)WebRtcNativeBridge.NativeConnectionState.Disconnected ||
                 state == (int)WebRtcNativeBridge.NativeConnectionState.Closed)
        {
            State = WebRtcConnectionState.Disconnected;
        }

        RuntimeDiagnostics.Write("WEBRTC", $"PeerConnection state={messageText} nativeState={state}");
        ConnectionStateChanged?.Invoke(state, messageText);
    }

    /// <summary>
    /// Each sample is copied into a new array so H264SampleReceived subscribers may keep it. The
    /// count rises before decoding, so samples that fail to decode are counted too.
    /// </summary>
    private void OnNativeH264Sample(IntPtr userData, IntPtr data, nuint len, ulong timestampUs)
    {
        var byteLength = checked((int)len);
        if (byteLength <= 0)
        {
            return;
        }

        var payload = new byte[byteLength];
        Marshal.Copy(data, payload, 0, byteLength);
        Interlocked.Increment(ref _receivedFrameCount);
        H264SampleReceived?.Invoke(payload, timestampUs);

        if (_bridge is not null)
        {
            // Created on the first sample after each start, then reused.
            _h264Decoder ??= new H264Decoder(_bridge);

            try
            {
                var frame = _h264Decoder.Decode(payload, timestampUs);
                DecodedVideoFrameReceived?.Invoke(frame);
                VideoFrameSurface?.Render(frame);
            }
            catch (Exception ex)
            {
                // Decode and render failures are reported as code 200 instead of being thrown back
                // into the native callback.
                ErrorOccurred?.Invoke(200, ex.Message);
            }
        }
    }

    private void OnNativeError(IntPtr userData, int code, IntPtr message)
    {
        // A null message pointer becomes an empty string before forwarding.
        var text = Marshal.PtrToStringUTF8(message) ?? string.Empty;
        ErrorOccurred?.Invoke(code, text);
    }

    private void OnNativeAudioSample(IntPtr userData, IntPtr data, nuint len, uint sampleRate, byte channels, ulong timestampUs)
    {
        var byteLength = checked((int)len);
        if (byteLength <= 0)
        {
            return;
        }

        var payload = new byte[byteLength];
        Marshal.Copy(data, payload, 0, byteLength);

        try
        {
            // The sink is built from the first chunk's sample rate and channel count, and later
            // chunks reuse it. The role is HOST when this side sends video, otherwise TECHNICIAN.
            // If construction throws, AudioSampleReceived is not raised for that chunk.
            _audioSink ??= new AudioSink((int)sampleRate, channels, bitsPerSample: 16, role: _sendsVideo ? "HOST" : "TECHNICIAN") { IsMuted = _isAudioMuted };
            AudioSampleReceived?.Invoke(payload, (int)sampleRate, channels);
            _audioSink.PlayPcm16Le(payload);
        }
        catch (Exception ex)
        {
            // Audio failures are reported as code 300, keeping them apart from video's 200.
            ErrorOccurred?.Invoke(300, ex.Message);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WebRtcSession));
        }
    }
}
