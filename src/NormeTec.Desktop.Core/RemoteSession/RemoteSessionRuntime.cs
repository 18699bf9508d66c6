/*
 * Drives one remote-support session from start to teardown by coordinating a signaling client, a
 * WebRTC session, a privacy (curtain) controller and clipboard sync. StartAsync connects,
 * authenticates and joins over signaling, starts WebRTC and the native input session, and then
 * starts heartbeats and clipboard sync. Incoming signaling messages arrive through
 * OnSignalingMessageAsync and are routed by HandleSignalingMessageAsync, which moves State and
 * relays SDP, ICE, curtain and clipboard traffic. Native WebRTC state changes feed a single
 * background reconnect loop. Disconnect, revoke, expire and Dispose mark the session terminal,
 * which stops further automatic recovery.
 */
using System.Diagnostics;
using System.Text.Json;
using NormeTec.Desktop.Core.Diagnostics;
using NormeTec.Desktop.Core.Interop;
using NormeTec.Desktop.Core.Signaling;
using NormeTec.Desktop.Core.WebRtc;

namespace NormeTec.Desktop.Core.RemoteSession;

public sealed class RemoteSessionRuntime : IDisposable
{
    private readonly ISignalingClient _signaling;
    private readonly IWebRtcSession _webRtc;
    private readonly IPrivacyController _privacy;
    private readonly TimeSpan _heartbeatInterval;
    /// <summary>
    /// Clipboard sync is started only when a start or a reconnect from Failed succeeds, and stopped
    /// on every failure or teardown path; the clipboard send and receive paths check its IsActive
    /// flag.
    /// </summary>
    private readonly ClipboardSyncCoordinator _clipboardSync = new();
    /// <summary>
    /// Set only after WebRTC has started in StartAsync and cleared on disconnect or failed start.
    /// Many handlers treat null as "no session", and the reconnect path compares this reference to
    /// detect that the session was replaced while an attempt was awaiting.
    /// </summary>
    private RemoteSessionOptions? _activeOptions;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;
    /// <summary>
    /// True while the curtain is believed to be on, either because RequirePrivacy was set at start
    /// or because a host black-screen command enabled it; a reconnect restores the curtain when
    /// this is set.
    /// </summary>
    private bool _privacyEnabled;
    /// <summary>
    /// True once the privacy controller's CreateAsync has run for this session, so later enables
    /// skip the create step; it is cleared only by DisablePrivacyIfNeededAsync.
    /// </summary>
    private bool _privacyManagerReady;
    private bool _disposed;
    private CancellationTokenSource? _reconnectCts;
    private Task? _reconnectTask;
    /// <summary>
    /// Bumped for each new loop and on every cancel; a running loop compares it with the value it
    /// captured so that a loop that was superseded returns quietly.
    /// </summary>
    private int _reconnectLoopGeneration;
    /// <summary>
    /// Set by disconnect, revoke, expire and Dispose and cleared only by StartAsync; while it is
    /// true no automatic or manual reconnect can start.
    /// </summary>
    private bool _sessionTerminal;
    private int _automaticReconnectStarts;
    /// <summary>
    /// Guards _reconnectCts, _reconnectTask and the generation counter so that scheduling,
    /// cancelling and the in-flight query see a consistent pair.
    /// </summary>
    private readonly object _reconnectGate = new();

    /// <summary>
    /// Each collaborator may be injected for tests; when one is omitted, the default signaling
    /// client comes from the resolved default endpoint, the default WebRTC session is the native
    /// one, and privacy goes through the native bridge. The heartbeat interval defaults to five
    /// seconds.
    /// </summary>
    public RemoteSessionRuntime(
        ISignalingClient? signaling = null,
        IWebRtcSession? webRtc = null,
        IPrivacyController? privacy = null,
        TimeSpan? heartbeatInterval = null)
    {
        _signaling = signaling ?? CreateSignalingClientFromEnvironment();
        _webRtc = webRtc ?? new WebRtcSession();
        _privacy = privacy ?? new PrivacyController(PrivacyNativeBridge.Load());
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(5);

        // The three subscriptions are removed again in Dispose; both constructors must keep this
        // same set in step with it.
        _signaling.MessageReceived += OnSignalingMessageAsync;
        _signaling.ConnectionStateChanged += OnSignalingConnectionStateChanged;
        _webRtc.ConnectionStateChanged += OnWebRtcConnectionStateChanged;
        State = RemoteSessionState.Disconnected;
    }

    /// <summary>
    /// Creates a runtime using the provided signaling endpoint, resolving it via
    /// <see cref="SignalingEndpointResolver"/>.
    /// </summary>
    public RemoteSessionRuntime(
        string signalingEndpoint,
        IWebRtcSession? webRtc = null,
        IPrivacyController? privacy = null,
        TimeSpan? heartbeatInterval = null)
    {
        // Blank input is rejected before resolution, so the resolver only ever sees a non-empty
        // endpoint.
        if (string.IsNullOrWhiteSpace(signalingEndpoint))
            throw new ArgumentException("Signaling endpoint is required.", nameof(signalingEndpoint));

        var resolvedEndpoint = SignalingEndpointResolver.Resolve(signalingEndpoint);
        RuntimeDiagnostics.Write("SIGNALING", $"Resolved endpoint: {resolvedEndpoint}");
        // This overload always builds its own SignalingClient, so it cannot be used with an
        // injected signaling client.
        _signaling = new SignalingClient(resolvedEndpoint);

        _webRtc = webRtc ?? new WebRtcSession();
        _privacy = privacy ?? new PrivacyController(PrivacyNativeBridge.Load());
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(5);

        _signaling.MessageReceived += OnSignalingMessageAsync;
        _signaling.ConnectionStateChanged += OnSignalingConnectionStateChanged;
        _webRtc.ConnectionStateChanged += OnWebRtcConnectionStateChanged;
        State = RemoteSessionState.Disconnected;
    }

    public RemoteSessionState State { get; private set; }

    /// <summary>
    /// True once the session has started clipboard sync. Activation happens after
    /// signaling join.
    /// </summary>
    public bool IsClipboardSyncActive => _clipboardSync.IsActive;

    /// <summary>
    /// Telemetry/test hook. Counts automatic reconnect loops started by distinct
    /// peer-loss notifications.
    /// </summary>
    public int AutomaticReconnectStarts => _automaticReconnectStarts;

    /// <summary>
    /// Telemetry/test hook. True while the one background ordinary WebRTC recovery
    /// loop owns reconnect work.
    /// </summary>
    public bool IsReconnectInFlight
    {
        get
        {
            lock (_reconnectGate)
            {
                // The task reference is cleared by CancelReconnectLoop, so this turns false as
                // soon as a loop is cancelled, even if its background task is still unwinding.
                return _reconnectTask is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Raised synchronously on whichever thread changed state, which can be a heartbeat or
    /// reconnect background task rather than the caller of StartAsync.
    /// </summary>
    public event EventHandler<RemoteSessionEvent>? EventRaised;
    public event EventHandler<string>? ClipboardTextReceived;

    /// <summary>
    /// Returns false only when a session is already Connected or Connecting. Every other outcome
    /// either returns true or rethrows after cleanup, so failure never shows up as a false return.
    /// Starting from Failed, Disconnected or Reconnecting is allowed.
    /// </summary>
    public async Task<bool> StartAsync(RemoteSessionOptions options)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.SessionId))
            throw new ArgumentException("Session id is required.", nameof(options));

        if (State == RemoteSessionState.Connected || State == RemoteSessionState.Connecting)
            return false;

        State = RemoteSessionState.Connecting;
        // Clearing the terminal flag lets native callbacks and ReconnectAsync work again for a
        // session restarted after a disconnect, revoke or expire.
        _sessionTerminal = false;
        RaiseEvent("starting");

        try
        {
            // The order matters: connect, then authenticate, then join. Each step depends on the
            // one before, and the join must happen before any offer or state message names the
            // session id.
            await _signaling.ConnectAsync().ConfigureAwait(false);
            await _signaling.AuthenticateAsync(options.AuthToken).ConfigureAwait(false);
            await _signaling.JoinSessionAsync(options.SessionId, options.Role, options.AuthToken).ConfigureAwait(false);
            RuntimeDiagnostics.Write(options.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", $"session joined: {options.SessionId}");

            // Send one video (host only sends).
            bool sendsVideo = options.Role == RemoteSessionRole.Host;
            RuntimeDiagnostics.Write(options.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", $"starting native WebRTC session; runtime role={options.Role} sendsVideo={sendsVideo}");
            // Pull the server's ICE/TURN configuration before the native peer
            // connection is created so relayed candidates are actually usable.
            if (_webRtc is WebRtcSession nativeWebRtc)
            {
                // Only the native session exposes IceServersJson; an injected fake skips the fetch
                // and starts with whatever configuration it has.
                nativeWebRtc.IceServersJson =
                    await IceServersClient.FetchAsync(options.SignalingEndpoint).ConfigureAwait(false);
            }

            await _webRtc.StartAsync(sendsVideo).ConfigureAwait(false);
            // Options are recorded before the input session is bound, so that a failure from here
            // on lets the catch block clean up the input session and privacy state, which both
            // need _activeOptions.
            _activeOptions = options;

            // Bind the native input-session context for this session.
            if (_webRtc is WebRtcSession nativeSession)
            {
                var result = nativeSession.StartInputSession(options.TenantId, options.SessionId, options.ActorId);
                // A non-zero native result aborts the start; the catch block then stops WebRTC and
                // signaling.
                if (result != 0)
                    throw new InvalidOperationException($"Failed to start input session (result {result}).");

                if (options.Role == RemoteSessionRole.Host)
                {
                    // Host owns the video track and is the offerer.
                    var offer = nativeSession.CreateOffer();
                    RuntimeDiagnostics.Write("HOST", $"offer created; contains m=video: {offer.Contains("m=video", StringComparison.Ordinal)}");
                    await _signaling.SendOfferAsync(options.SessionId, offer).ConfigureAwait(false);
                    RuntimeDiagnostics.Write("HOST", "offer sent");
                }
            }

            if (options.RequirePrivacy)
            {
                // Create must run before Enable; both flags are set only after both calls succeed,
                // so a failure here leaves them false and the cleanup does not try to disable a
                // manager that was never created.
                await _privacy.CreateAsync(options.SessionId, options.TenantId, options.ActorId).ConfigureAwait(false);
                await _privacy.EnableAsync(options.SessionId, options.TenantId, options.ActorId).ConfigureAwait(false);
                _privacyManagerReady = true;
                _privacyEnabled = true;
            }

            // Heartbeats and the "connected" state message start only after every earlier step has
            // succeeded, so the server never sees a heartbeat for a half-built session.
            StartHeartbeatLoop(options.SessionId);
            await _signaling.SendConnectionStateAsync(options.SessionId, "connected").ConfigureAwait(false);
            _clipboardSync.Start();
            State = RemoteSessionState.Connected;
            RaiseEvent("connected");
            return true;
        }
        catch (Exception ex)
        {
            // Cleanup runs in roughly the reverse order of startup. If the failure happened before
            // _activeOptions was set, input-session cleanup does nothing and the privacy step only
            // resets its flags.
            RuntimeDiagnostics.Write(options.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", $"session startup failed: {ex}");
            _clipboardSync.Stop();
            StopHeartbeatLoop();
            // Whatever already started is retired, so native callbacks cannot reconnect a failed
            // start and no curtain or connection is left behind.
            CancelReconnectLoop();
            CleanupInputSession(InputSessionCleanupKind.Disconnect);
            await _webRtc.StopAsync().ConfigureAwait(false);
            await _signaling.DisconnectAsync("startup_failed").ConfigureAwait(false);
            await DisablePrivacyIfNeededAsync().ConfigureAwait(false);
            _activeOptions = null;
            State = RemoteSessionState.Failed;
            RaiseEvent("failed:" + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Manual reconnect, allowed from Connected, Reconnecting or Failed. The token is linked to any
    /// running automatic loop's source, so cancelling that loop also cancels this attempt; with no
    /// loop the attempt cannot be cancelled. Exceptions, including OperationCanceledException when
    /// the session is replaced mid-attempt, reach the caller.
    /// </summary>
    public async Task ReconnectAsync()
    {
        ThrowIfDisposed();
        if (_sessionTerminal)
            throw new InvalidOperationException("Session is terminal and cannot reconnect.");
        if (State != RemoteSessionState.Connected && State != RemoteSessionState.Reconnecting && State != RemoteSessionState.Failed)
            throw new InvalidOperationException("Session is not connected.");

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_reconnectCts?.Token ?? CancellationToken.None);
        await PerformReconnectAttemptAsync(linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when already Disconnected or Disposed. Otherwise it marks the session terminal
    /// and cancels recovery first, so no reconnect can race the teardown; it then stops local
    /// loops, input, WebRTC, signaling and privacy in that order before clearing the options.
    /// </summary>
    public async Task DisconnectAsync(string? reason)
    {
        ThrowIfDisposed();
        if (State is RemoteSessionState.Disconnected or RemoteSessionState.Disposed)
            return;

        _sessionTerminal = true;
        CancelReconnectLoop();
        State = RemoteSessionState.Disconnecting;
        StopHeartbeatLoop();
        _clipboardSync.Stop();
        // Input cleanup must run before _activeOptions is cleared, because it needs the tenant and
        // session ids.
        CleanupInputSession(InputSessionCleanupKind.Disconnect);
        await _webRtc.StopAsync().ConfigureAwait(false);
        await _signaling.DisconnectAsync(reason).ConfigureAwait(false);
        await DisablePrivacyIfNeededAsync().ConfigureAwait(false);
        _activeOptions = null;
        State = RemoteSessionState.Disconnected;
        RaiseEvent("disconnected");
    }

    public async Task RequestBlackScreenAsync(bool enabled)
    {
        ThrowIfDisposed();
        // Only a connected technician may send the curtain request; the host applies it when the
        // matching session.black-screen message arrives.
        if (_activeOptions is null || State != RemoteSessionState.Connected)
            throw new InvalidOperationException("No active remote session is available for black-screen control.");

        if (_activeOptions.Role != RemoteSessionRole.Technician)
            throw new InvalidOperationException("Only the technician session can request black-screen changes.");

        await _signaling.SendBlackScreenAsync(_activeOptions.SessionId, enabled).ConfigureAwait(false);
    }

    /// <summary>
    /// The revoke-specific input cleanup runs before DisconnectAsync clears _activeOptions;
    /// DisconnectAsync then runs its own disconnect cleanup. The final state is Failed, not
    /// Disconnected, and "revoked" follows the "disconnected" event. Both still happen even if the
    /// session was already disconnected, because DisconnectAsync returns early in that case.
    /// </summary>
    public async Task RevokeAsync(string? reason)
    {
        ThrowIfDisposed();
        _sessionTerminal = true;
        CancelReconnectLoop();
        CleanupInputSession(InputSessionCleanupKind.Revoke);
        await DisconnectAsync(reason).ConfigureAwait(false);
        State = RemoteSessionState.Failed;
        RaiseEvent("revoked");
    }

    /// <summary>
    /// Same shape as RevokeAsync, with the expire-specific native call and the fixed reason
    /// "expired"; it ends in Failed with an "expired" event.
    /// </summary>
    public async Task ExpireAsync()
    {
        ThrowIfDisposed();
        _sessionTerminal = true;
        CancelReconnectLoop();
        CleanupInputSession(InputSessionCleanupKind.Expire);
        await DisconnectAsync("expired").ConfigureAwait(false);
        State = RemoteSessionState.Failed;
        RaiseEvent("expired");
    }

    /// <summary>
    /// Public entry point, also reached through OnSignalingMessageAsync, which turns any exception
    /// thrown here into a Failed state and a "failed:" event. A blank event name or an unknown
    /// event fails the session; the listed no-op events are accepted silently.
    /// </summary>
    public async Task HandleSignalingMessageAsync(SignalingMessage message)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(message);

        if (string.IsNullOrWhiteSpace(message.Event))
        {
            State = RemoteSessionState.Failed;
            throw new ArgumentException("Signaling message is invalid.", nameof(message));
        }

        switch (message.Event)
        {
            // Text is handed on only if sync is active, the session is connected, the session and
            // tenant ids match (or are absent), and the coordinator accepts the text. Anything
            // else is dropped without an error.
            case "session.clipboard":
                // Ignore payloads received after sign-out; never overwrite clipboard without consent.
                if (_clipboardSync.IsActive && _activeOptions is not null && State == RemoteSessionState.Connected &&
                    IsClipboardCommandForActiveSession(message))
                {
                    var incomingText = ExtractClipboardText(message);
                    if (incomingText is not null &&
                        _clipboardSync.TryAcceptRemoteText(incomingText, out var accepted))
                    {
                        ClipboardTextReceived?.Invoke(this, accepted);
                    }
                }

                break;
            case "session.connected":
            case "session.peer_joined":
            // All three peer-arrival events make the host build and send a fresh offer. A failure
            // to do so is only logged and does not stop the state change below.
            case "session.request_offer":
                // If we are the host, immediately generate and send our offer so the
                // technician (who waits for an incoming offer) does not stall.
                if (_activeOptions?.Role == RemoteSessionRole.Host)
                {
                    if (_webRtc is WebRtcSession peerJoinSession)
                    {
                        try
                        {
                            var offer = peerJoinSession.CreateOffer();
                            RuntimeDiagnostics.Write("HOST", $"Peer arrived (event={message.Event}) -> generating and sending offer; contains m=video: {offer.Contains("m=video", StringComparison.Ordinal)}");
                            // A failed send, like CreateOffer throwing, is reported by the catch below.
                            await _signaling.SendOfferAsync(_activeOptions.SessionId, offer).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            RuntimeDiagnostics.Write("HOST", "Failed to send offer on peer arrival: " + ex.Message);
                        }
                    }
                }

                // Any peer-arrival event forces Connected, even from Reconnecting or Failed; heartbeat
                // and clipboard sync, which a failure stops, start again with it.
                if (State == RemoteSessionState.Failed && _activeOptions is not null)
                {
                    StartHeartbeatLoop(_activeOptions.SessionId);
                    _clipboardSync.Start();
                }
                if (State != RemoteSessionState.Connected)
                    State = RemoteSessionState.Connected;
                RaiseEvent("peer_connected");
                break;
            case "session.reconnecting":
                State = RemoteSessionState.Reconnecting;
                RaiseEvent("peer_reconnecting");
                // Zero delay: the peer already reported a reconnect, so recovery starts at once.
                // The call is coalesced if a loop is already running.
                if (!_sessionTerminal && _activeOptions is not null)
                    ScheduleAutomaticReconnect(TimeSpan.Zero);
                break;
            case "session.disconnected":
                await DisconnectAsync("peer_disconnected").ConfigureAwait(false);
                break;
            case "session.terminated":
                await DisconnectAsync("session_terminated").ConfigureAwait(false);
                // DisconnectAsync leaves the state Disconnected; it is then overridden to Failed
                // so that "terminated" follows "disconnected" in the event stream.
                State = RemoteSessionState.Failed;
                RaiseEvent("terminated");
                break;
            case "session.error":
                {
                    var localLabel = _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN";
                    // The code comes from data, code or message, in that order. Example: payload
                    // {"code":"TARGET_NOT_CONNECTED"} gives that text, which matches
                    // case-insensitively as a substring and is treated as transient.
                    var errorCode = ExtractDataAsString(message);
                    RuntimeDiagnostics.Write(localLabel, "session.error received: " + errorCode);
                    if (errorCode.Contains("TARGET_NOT_CONNECTED", StringComparison.OrdinalIgnoreCase) ||
                        errorCode.Contains("SIGNALING_STATE_UNAVAILABLE", StringComparison.OrdinalIgnoreCase) ||
                        errorCode.Contains("SIGNALING_RATE_LIMITED", StringComparison.OrdinalIgnoreCase))
                    {
                        // Transient: do not abort the WebRTC peer connection.
                        RuntimeDiagnostics.Write(localLabel, "Transient signaling warning (" + errorCode + "); keeping peer session active.");
                        break;
                    }

                    // A non-transient error stops heartbeat and clipboard sync but leaves WebRTC,
                    // signaling and _activeOptions in place, so a later peer-arrival event can
                    // bring the session back to Connected.
                    StopHeartbeatLoop();
                    _clipboardSync.Stop();
                    State = RemoteSessionState.Failed;
                    RaiseEvent("signaling_error");
                    break;
                }
            case "session.offer":
                {
                    var roleTag = _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN";
                    // An empty offer throws. Through OnSignalingMessageAsync that fails the
                    // session, rather than answering with nothing.
                    var offerPayload = ExtractDataAsString(message);
                    RuntimeDiagnostics.Write(roleTag, $"offer received; session={_activeOptions?.SessionId ?? "null"}; payloadLength={offerPayload.Length}");
                    if (string.IsNullOrWhiteSpace(offerPayload))
                    {
                        RuntimeDiagnostics.Write(roleTag, "offer rejected: empty payload");
                        throw new InvalidOperationException("Received session.offer with an empty payload.");
                    }

                    try
                    {
                        await _webRtc.HandleOfferAsync(offerPayload).ConfigureAwait(false);
                        RuntimeDiagnostics.Write(roleTag, "native HandleOffer completed");
                    }
                    catch (Exception ex)
                    {
                        RuntimeDiagnostics.Write(roleTag, $"native HandleOffer failed: {ex}");
                        throw;
                    }

                    // Send answer back
                    if (_activeOptions is not null && _webRtc is WebRtcSession sessionForAnswer)
                    {
                        string answer;
                        try
                        {
                            answer = sessionForAnswer.GetLocalDescription();
                            RuntimeDiagnostics.Write(roleTag, $"local description obtained; answerLength={answer.Length}; contains m=video: {answer.Contains("m=video", StringComparison.Ordinal)}");
                        }
                        catch (Exception ex)
                        {
                            RuntimeDiagnostics.Write(roleTag, $"failed to obtain local answer: {ex}");
                            throw;
                        }

                        // An empty local description is treated as a failure, so the offerer is
                        // never sent a blank answer.
                        if (string.IsNullOrWhiteSpace(answer))
                        {
                            RuntimeDiagnostics.Write(roleTag, "answer rejected: empty local description");
                            throw new InvalidOperationException("WebRTC local answer is empty after handling the offer.");
                        }

                        try
                        {
                            await _signaling.SendAnswerAsync(_activeOptions.SessionId, answer).ConfigureAwait(false);
                            RuntimeDiagnostics.Write(roleTag, "answer sent");
                        }
                        catch (Exception ex)
                        {
                            RuntimeDiagnostics.Write(roleTag, $"answer send failed: {ex}");
                            throw;
                        }
                    }
                    else
                    {
                        RuntimeDiagnostics.Write(roleTag, $"cannot create answer: activeOptions={_activeOptions is not null}; webRtcType={_webRtc.GetType().FullName}");
                    }
                    break;
                }
            case "session.answer":
                {
                    var roleTag = _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN";
                    // The answer completes the host's offer; an empty payload or a native failure
                    // propagates and fails the session.
                    var answerPayload = ExtractDataAsString(message);
                    RuntimeDiagnostics.Write(roleTag, $"answer received; session={_activeOptions?.SessionId ?? "null"}; payloadLength={answerPayload.Length}");
                    if (string.IsNullOrWhiteSpace(answerPayload))
                    {
                        RuntimeDiagnostics.Write(roleTag, "answer rejected: empty payload");
                        throw new InvalidOperationException("Received session.answer with an empty payload.");
                    }

                    try
                    {
                        await _webRtc.HandleAnswerAsync(answerPayload).ConfigureAwait(false);
                        RuntimeDiagnostics.Write(roleTag, "native HandleAnswer completed");
                    }
                    catch (Exception ex)
                    {
                        RuntimeDiagnostics.Write(roleTag, $"native HandleAnswer failed: {ex}");
                        throw;
                    }
                    break;
                }
            case "session.ice-candidate":
                {
                    var roleTag = _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN";
                    // The candidate text is passed to the native layer unparsed; an empty payload
                    // or a native failure propagates.
                    var candidatePayload = ExtractDataAsString(message);
                    RuntimeDiagnostics.Write(roleTag, $"ICE candidate received; session={_activeOptions?.SessionId ?? "null"}; payloadLength={candidatePayload.Length}");
                    if (string.IsNullOrWhiteSpace(candidatePayload))
                    {
                        RuntimeDiagnostics.Write(roleTag, "ICE candidate rejected: empty payload");
                        throw new InvalidOperationException("Received session.ice-candidate with an empty payload.");
                    }

                    try
                    {
                        await _webRtc.HandleIceCandidateAsync(candidatePayload).ConfigureAwait(false);
                        RuntimeDiagnostics.Write(roleTag, "native HandleIceCandidate completed");
                    }
                    catch (Exception ex)
                    {
                        RuntimeDiagnostics.Write(roleTag, $"native HandleIceCandidate failed: {ex}");
                        throw;
                    }
                    break;
                }
            case "session.black-screen":
                {
                    var roleTag = _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN";
                    if (_activeOptions is null)
                    {
                        RuntimeDiagnostics.Write(roleTag,
                            "session.black-screen dropped: _activeOptions is null");
                        break;
                    }

                    // Only the physical-screen host processes curtain commands.
                    // Technician sends the command but never toggles its own curtain.
                    if (_activeOptions.Role != RemoteSessionRole.Host)
                    {
                        RuntimeDiagnostics.Write(roleTag,
                            $"session.black-screen ignored: role is {_activeOptions.Role} (only host physical screen applies curtain)");
                        break;
                    }

                    if (!IsBlackScreenCommandForActiveSession(message))
                    {
                        RuntimeDiagnostics.Write(roleTag,
                            $"session.black-screen ignored: session mismatch (msgSession={message.SessionId}, activeSession={_activeOptions.SessionId})");
                        break;
                    }

                    // This parse runs outside the try below, so a malformed enabled value throws
                    // out of the handler and fails the session. A failure while applying the
                    // curtain is only logged.
                    var enabled = ExtractBlackScreenEnabled(message);
                    RuntimeDiagnostics.Write(roleTag, $"session.black-screen received: executing curtain change enabled={enabled}");
                    try
                    {
                        await ApplyHostBlackScreenAsync(enabled).ConfigureAwait(false);
                    }
                    catch (Exception curtainEx)
                    {
                        RuntimeDiagnostics.Write(roleTag, "ApplyHostBlackScreenAsync failed: " + curtainEx.Message);
                    }
                    break;
                }
            case "session.requested":
            case "session.heartbeat":
                break;
            // Unknown events fail the session.
            default:
                {
                    // The state is set before throwing so that direct callers also see Failed, not
                    // just callers going through OnSignalingMessageAsync.
                    State = RemoteSessionState.Failed;
                    throw new ArgumentException("Unsupported signaling message: " + message.Event, nameof(message));
                }
        }
    }

    /// <summary>
    /// Null when an injected session is not the native type.
    /// </summary>
    public WebRtcSession? WebRtcSession => _webRtc as WebRtcSession;

    /// <summary>
    /// Idempotent. It marks the session terminal and cancels recovery and local loops first, then
    /// unhooks the handlers so no late callback runs against disposed collaborators, and then
    /// disposes all three collaborators. It does not go through DisconnectAsync or the privacy
    /// disable path.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _sessionTerminal = true;
        CancelReconnectLoop();
        _clipboardSync.Stop();
        StopHeartbeatLoop();
        _signaling.MessageReceived -= OnSignalingMessageAsync;
        _signaling.ConnectionStateChanged -= OnSignalingConnectionStateChanged;
        _webRtc.ConnectionStateChanged -= OnWebRtcConnectionStateChanged;
        _signaling.Dispose();
        _webRtc.Dispose();
        _privacy.Dispose();
        State = RemoteSessionState.Disposed;
    }

    private void OnSignalingConnectionStateChanged(SignalingConnectionState signalingState)
    {
        // Only a signaling failure while Connected is acted on. It stops heartbeats and marks the
        // session Failed, but does not stop clipboard sync or schedule a reconnect.
        if (signalingState == SignalingConnectionState.Failed && State == RemoteSessionState.Connected)
        {
            RuntimeDiagnostics.Write(_activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", "Signaling connection lost; marking session failed.");
            StopHeartbeatLoop();
            State = RemoteSessionState.Failed;
            RaiseEvent("disconnected");
        }
    }

    // Creates signaling client from the resolved default endpoint.
    private static ISignalingClient CreateSignalingClientFromEnvironment()
    {
        var endpoint = SignalingEndpointResolver.Resolve();
        RuntimeDiagnostics.Write("SIGNALING", $"Resolved endpoint: {endpoint}");
        return new SignalingClient(endpoint);
    }

    /// <summary>
    /// Event-handler wrapper: nothing thrown while handling a message escapes to the signaling
    /// client. Any failure stops heartbeats, marks the session Failed and raises "failed:" with the
    /// exception message.
    /// </summary>
    private async Task OnSignalingMessageAsync(SignalingMessage message)
    {
        try
        {
            Trace.WriteLine($"Remote session signaling event={message.Event}");
            await HandleSignalingMessageAsync(message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            StopHeartbeatLoop();
            State = RemoteSessionState.Failed;
            RaiseEvent("failed:" + ex.Message);
        }
    }

    /// <summary>
    /// Native lifecycle callback. It is ignored after disposal, after a terminal action, or before
    /// the session options are set, which keeps a failed start or a finished session from
    /// reconnecting itself.
    /// </summary>
    private void OnWebRtcConnectionStateChanged(int nativeState, string message)
    {
        RuntimeDiagnostics.Write(
            _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN",
            $"managed WebRTC lifecycle notification: nativeState={nativeState}; message={message}");

        if (_disposed || _sessionTerminal || _activeOptions is null)
            return;

        if (nativeState == (int)WebRtcNativeBridge.NativeConnectionState.Connected)
        {
            // A Connected notification only matters while Reconnecting; in any other state it is
            // ignored, so duplicates do not raise extra events.
            if (State == RemoteSessionState.Reconnecting)
            {
                State = RemoteSessionState.Connected;
                RaiseEvent("webrtc_reconnected");
            }
            return;
        }

        if (nativeState == (int)WebRtcNativeBridge.NativeConnectionState.Disconnected)
        {
            State = RemoteSessionState.Reconnecting;
            RaiseEvent("webrtc_disconnected");
            // Disconnected may recover on its own, so the loop first waits the policy's grace
            // period. Failed and Closed below start recovery with no delay.
            ScheduleAutomaticReconnect(WebRtcReconnectPolicy.DisconnectedGracePeriod);
            return;
        }

        if (nativeState == (int)WebRtcNativeBridge.NativeConnectionState.Failed ||
            nativeState == (int)WebRtcNativeBridge.NativeConnectionState.Closed)
        {
            State = RemoteSessionState.Reconnecting;
            RaiseEvent("webrtc_disconnected");
            ScheduleAutomaticReconnect(TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Starts the single background recovery loop unless one is already running. The loop may wait
    /// initialDelay, then runs the bounded retry loop. Cancellation ends it quietly, and any other
    /// exception is logged rather than left unobserved.
    /// </summary>
    private void ScheduleAutomaticReconnect(TimeSpan initialDelay)
    {
        if (_disposed || _sessionTerminal || _activeOptions is null)
            return;

        CancellationToken token;
        int generation;
        lock (_reconnectGate)
        {
            // Coalesce duplicate native transitions. There is always at most one
            // ordinary recovery loop.
            if (_reconnectTask is { IsCompleted: false })
                return;

            // A completed previous loop may still own a token source, which is cancelled and
            // disposed here before it is replaced.
            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            token = _reconnectCts.Token;
            // The generation and the token are captured inside the lock, so the loop can later
            // tell whether CancelReconnectLoop or a newer schedule has superseded it.
            generation = ++_reconnectLoopGeneration;
            _automaticReconnectStarts++;
            // The token is also passed to Task.Run, so a loop cancelled before it is scheduled
            // never runs its body.
            _reconnectTask = Task.Run(async () =>
            {
                try
                {
                    if (initialDelay > TimeSpan.Zero)
                        await Task.Delay(initialDelay, token).ConfigureAwait(false);

                    await RunAutomaticReconnectLoopAsync(generation, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Session retirement cancels recovery; this is intentional.
                }
                catch (Exception ex)
                {
                    RuntimeDiagnostics.Write(
                        _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN",
                        "automatic reconnect loop failed: " + ex.Message);
                }
            }, token);
        }
    }

    /// <summary>
    /// Tries up to MaxAttempts times. Attempt 1 runs immediately and later attempts wait the policy
    /// backoff for that attempt number. The loop returns on the first success. If the attempts run
    /// out or the policy refuses an attempt, the session is marked Failed with "webrtc_failed",
    /// unless it became terminal or disposed in the meantime.
    /// </summary>
    private async Task RunAutomaticReconnectLoopAsync(int generation, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= WebRtcReconnectPolicy.MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A superseded generation, a terminal session or missing options returns without
            // marking failure, because whoever retired this loop owns the state now.
            if (_disposed || _sessionTerminal || _activeOptions is null || generation != _reconnectLoopGeneration)
                return;
            if (!WebRtcReconnectPolicy.CanAttempt(attempt, _sessionTerminal, _disposed))
                break;

            if (attempt > 1)
                await Task.Delay(WebRtcReconnectPolicy.GetBackoffDelay(attempt), cancellationToken).ConfigureAwait(false);

            try
            {
                await PerformReconnectAttemptAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than counted as a failed attempt, so a retired
                // loop stops at once.
                throw;
            }
            catch (Exception ex)
            {
                // Failed attempts are counted and retried, never allowed to fail as
                // unobserved background tasks.
                RuntimeDiagnostics.Write(
                    _activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN",
                    $"reconnect attempt {attempt}/{WebRtcReconnectPolicy.MaxAttempts} failed: {ex.Message}");
            }
        }

        if (_disposed || _sessionTerminal)
            return;

        StopHeartbeatLoop();
        State = RemoteSessionState.Failed;
        RaiseEvent("webrtc_failed");
    }

    /// <summary>
    /// One full recovery pass: reconnect signaling, then WebRTC, then rebind the input session,
    /// re-offer as host, restore the curtain, and resume heartbeats and the "connected" state
    /// message. The options are snapshotted first. After each awaited network step the snapshot is
    /// compared by reference with the live options, so a disconnect or a restart during the await
    /// aborts with OperationCanceledException instead of reviving a stale session.
    /// </summary>
    private async Task PerformReconnectAttemptAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sessionTerminal || _activeOptions is null)
            throw new InvalidOperationException("Session is terminal and cannot reconnect.");

        var options = _activeOptions;
        // Heartbeat failures only fail a Connected session, so heartbeats do not interfere while
        // the attempt is in progress.
        State = RemoteSessionState.Reconnecting;
        RaiseEvent("reconnecting");
        RuntimeDiagnostics.Write(
            options.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN",
            "starting WebRTC reconnect for session " + options.SessionId);

        await _signaling.ReconnectAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (_sessionTerminal || !ReferenceEquals(_activeOptions, options))
            throw new OperationCanceledException(cancellationToken);

        await _webRtc.ReconnectAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (_sessionTerminal || !ReferenceEquals(_activeOptions, options))
            throw new OperationCanceledException(cancellationToken);

        if (_webRtc is WebRtcSession nativeSession)
        {
            var result = nativeSession.StartInputSession(options.TenantId, options.SessionId, options.ActorId);
            if (result != 0)
                throw new InvalidOperationException($"Failed to restart input session after reconnect (result {result}).");
        }

        if (options.Role == RemoteSessionRole.Host)
        {
            // The host is the offerer and must renegotiate after the transport is rebuilt; a blank
            // offer fails this attempt so the loop can retry.
            var offer = _webRtc.CreateOfferOrNull();
            if (string.IsNullOrWhiteSpace(offer))
                throw new InvalidOperationException("Failed to create renegotiation offer.");
            RuntimeDiagnostics.Write("HOST",
                $"reconnect offer created; contains m=video: {offer.Contains("m=video", StringComparison.Ordinal)}");
            await _signaling.SendOfferAsync(options.SessionId, offer).ConfigureAwait(false);
            RuntimeDiagnostics.Write("HOST", "reconnect offer sent");
        }

        // A curtain that cannot be restored fails the reconnect, so the host screen is not exposed.
        await RestorePrivacyAfterReconnectAsync(options).ConfigureAwait(false);
        // Heartbeats restart only after privacy is restored, so a failed curtain restore leaves
        // the session without heartbeats and lets the loop retry.
        StartHeartbeatLoop(options.SessionId);
        await _signaling.SendConnectionStateAsync(options.SessionId, "connected").ConfigureAwait(false);
        State = RemoteSessionState.Connected;
        RaiseEvent("reconnected");
    }

    /// <summary>
    /// Only the host owns a physical screen to curtain. The curtain is restored when it was
    /// required at start or is currently on. The manager is created if needed, and any failure is
    /// logged and rethrown so the reconnect attempt fails.
    /// </summary>
    private async Task RestorePrivacyAfterReconnectAsync(RemoteSessionOptions options)
    {
        if (options.Role != RemoteSessionRole.Host)
            return;

        var requiresPrivacy = options.RequirePrivacy || _privacyEnabled;
        if (!requiresPrivacy)
            return;

        try
        {
            if (!_privacyManagerReady)
            {
                await _privacy.CreateAsync(options.SessionId, options.TenantId, options.ActorId).ConfigureAwait(false);
                _privacyManagerReady = true;
            }

            await _privacy.EnableAsync(options.SessionId, options.TenantId, options.ActorId).ConfigureAwait(false);
            _privacyEnabled = true;
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.Write("HOST", "privacy restore after reconnect failed: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Bumping the generation and dropping the task reference inside the lock lets a new loop be
    /// scheduled at once. The old task, if it is still running, exits on its cancelled token or its
    /// stale generation check.
    /// </summary>
    private void CancelReconnectLoop()
    {
        lock (_reconnectGate)
        {
            _reconnectLoopGeneration++;
            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _reconnectCts = null;
            _reconnectTask = null;
        }
    }

    /// <summary>
    /// Replaces any earlier loop. Each pass waits the interval before sending, so with the
    /// five-second default the first heartbeat goes out five seconds after start. A send failure
    /// ends the loop and fails the session only while Connected; in other states it is logged and
    /// the loop keeps trying.
    /// </summary>
    private void StartHeartbeatLoop(string sessionId)
    {
        StopHeartbeatLoop();
        _heartbeatCts = new CancellationTokenSource();
        var token = _heartbeatCts.Token;
        _heartbeatTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(_heartbeatInterval, token).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    break;

                try
                {
                    await _signaling.SendHeartbeatAsync(sessionId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RuntimeDiagnostics.Write(_activeOptions?.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", "Heartbeat send failed: " + ex.Message);
                    if (State == RemoteSessionState.Connected)
                    {
                        State = RemoteSessionState.Failed;
                        RaiseEvent("disconnected");
                        break;
                    }
                }
            }
        }, token);
    }

    /// <summary>
    /// Does nothing when no loop is running. Otherwise it cancels without waiting, which ends the
    /// loop through its cancelled delay, and it forgets the task.
    /// </summary>
    private void StopHeartbeatLoop()
    {
        if (_heartbeatCts is null)
            return;

        _heartbeatCts.Cancel();
        _heartbeatCts.Dispose();
        _heartbeatCts = null;
        _heartbeatTask = null;
    }

    /// <summary>
    /// Picks the first non-null of data, code or message, and otherwise serializes the whole
    /// payload. Example: a payload holding only {"x":1} under an unrecognised key yields the JSON
    /// text {"x":1}. A null payload yields an empty string, which the SDP and ICE cases reject.
    /// </summary>
    private static string ExtractDataAsString(SignalingMessage message)
    {
        if (message.Payload is null)
            return string.Empty;

        if (message.Payload.TryGetValue("data", out var dataValue) && dataValue is not null)
            return FormatPayloadValue(dataValue);

        if (message.Payload.TryGetValue("code", out var codeValue) && codeValue is not null)
            return FormatPayloadValue(codeValue);

        if (message.Payload.TryGetValue("message", out var messageValue) && messageValue is not null)
            return FormatPayloadValue(messageValue);

        return JsonSerializer.Serialize(message.Payload);
    }

    /// <summary>
    /// A JSON string element is unquoted (the element for "abc" gives abc), any other JSON element
    /// gives its raw text such as an object literal, and any other value gives its ToString result.
    /// </summary>
    private static string FormatPayloadValue(object value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
        JsonElement element => element.GetRawText(),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Selects which native input call, if any, runs before the common DisconnectInputSession.
    /// </summary>
    private enum InputSessionCleanupKind
    {
        Disconnect,
        Revoke,
        Expire
    }

    /// <summary>
    /// A no-op without a native session or active options. Native errors are logged and swallowed
    /// so that teardown paths continue to stop WebRTC, signaling and privacy.
    /// </summary>
    private void CleanupInputSession(InputSessionCleanupKind kind)
    {
        if (_webRtc is not WebRtcSession nativeSession || _activeOptions is null)
            return;

        try
        {
            switch (kind)
            {
                case InputSessionCleanupKind.Revoke:
                    nativeSession.RevokeInputSession(_activeOptions.TenantId, _activeOptions.SessionId);
                    break;
                case InputSessionCleanupKind.Expire:
                    nativeSession.ExpireInputSession(_activeOptions.TenantId, _activeOptions.SessionId);
                    break;
            }
            nativeSession.DisconnectInputSession();
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.Write(_activeOptions.Role == RemoteSessionRole.Host ? "HOST" : "TECHNICIAN", $"input session cleanup ({kind}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Enabling creates the privacy manager on first use and then enables it. Disabling calls
    /// DisableAsync only if a manager exists or the curtain is on, and always clears the enabled
    /// flag. The manager-ready flag stays set after a disable, so a later enable skips CreateAsync.
    /// </summary>
    private async Task ApplyHostBlackScreenAsync(bool enabled)
    {
        if (_activeOptions is null)
            return;

        if (enabled)
        {
            if (!_privacyManagerReady)
            {
                await _privacy.CreateAsync(_activeOptions.SessionId, _activeOptions.TenantId, _activeOptions.ActorId).ConfigureAwait(false);
                _privacyManagerReady = true;
            }
            await _privacy.EnableAsync(_activeOptions.SessionId, _activeOptions.TenantId, _activeOptions.ActorId).ConfigureAwait(false);
            _privacyEnabled = true;
            return;
        }

        if (_privacyManagerReady || _privacyEnabled)
            await _privacy.DisableAsync(_activeOptions.SessionId, _activeOptions.TenantId, _activeOptions.ActorId).ConfigureAwait(false);

        _privacyEnabled = false;
    }

    /// <summary>
    /// Both flags are reset whether or not DisableAsync is called. The call is made only while
    /// options are held and a manager was created or the curtain was enabled.
    /// </summary>
    private async Task DisablePrivacyIfNeededAsync()
    {
        if (_activeOptions is null || (!_privacyManagerReady && !_privacyEnabled))
        {
            _privacyManagerReady = false;
            _privacyEnabled = false;
            return;
        }

        await _privacy.DisableAsync(_activeOptions.SessionId, _activeOptions.TenantId, _activeOptions.ActorId).ConfigureAwait(false);
        _privacyManagerReady = false;
        _privacyEnabled = false;
    }

    /// <summary>
    /// Returns false only when a non-blank session id, either on the message or inside data,
    /// differs ordinally from the active one; missing ids count as a match. Example: active "s1",
    /// message id empty, data {"sessionId":"s2"} gives false.
    /// </summary>
    private bool IsBlackScreenCommandForActiveSession(SignalingMessage message)
    {
        if (_activeOptions is null)
            return false;

        if (!string.IsNullOrWhiteSpace(message.SessionId) && !string.Equals(message.SessionId, _activeOptions.SessionId, StringComparison.Ordinal))
            return false;

        if (message.Payload is null || !message.Payload.TryGetValue("data", out var data) || data is null)
            return true;

        // Data may arrive as a dictionary or as a raw JSON element depending on how the payload
        // was deserialized, so both shapes are checked.
        if (data is IDictionary<string, object?> map)
        {
            if (map.TryGetValue("sessionId", out var sessionIdValue) && sessionIdValue is not null)
            {
                var sessionId = sessionIdValue is JsonElement textElement && textElement.ValueKind == JsonValueKind.String
                    ? textElement.GetString()
                    : sessionIdValue.ToString();
                if (!string.IsNullOrWhiteSpace(sessionId) && !string.Equals(sessionId, _activeOptions.SessionId, StringComparison.Ordinal))
                    return false;
            }
        }

        if (data is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty("sessionId", out var sidElement) &&
                sidElement.ValueKind == JsonValueKind.String)
            {
                var sessionId = sidElement.GetString();
                if (!string.IsNullOrWhiteSpace(sessionId) && !string.Equals(sessionId, _activeOptions.SessionId, StringComparison.Ordinal))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Requires data with an enabled value and throws ArgumentException otherwise. JSON true and
    /// false map directly, and strings go through bool.TryParse, which ignores case: "True" gives
    /// true, while "1" throws.
    /// </summary>
    private static bool ExtractBlackScreenEnabled(SignalingMessage message)
    {
        if (message.Payload is null || !message.Payload.TryGetValue("data", out var data) || data is null)
            throw new ArgumentException("Black-screen payload is invalid.", nameof(message));

        if (data is IDictionary<string, object?> map)
        {
            if (!map.TryGetValue("enabled", out var enabledValue) || enabledValue is null)
                throw new ArgumentException("Black-screen payload is missing enabled state.", nameof(message));

            return ParseEnabledValue(enabledValue, message);
        }

        if (data is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            if (!element.TryGetProperty("enabled", out var enabledElement))
                throw new ArgumentException("Black-screen payload is missing enabled state.", nameof(message));

            return enabledElement.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(enabledElement.GetString(), out var enabled) => enabled,
                _ => throw new ArgumentException("Black-screen payload has invalid enabled state.", nameof(message))
            };
        }

        throw new ArgumentException("Black-screen payload is invalid.", nameof(message));
    }

    /// <summary>
    /// Dictionary values may be a CLR bool or string, or a JSON element, and each form is accepted.
    /// Anything else, including numbers, throws.
    /// </summary>
    private static bool ParseEnabledValue(object enabledValue, SignalingMessage message) => enabledValue switch
    {
        bool enabled => enabled,
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.False } => false,
        JsonElement { ValueKind: JsonValueKind.String } element when bool.TryParse(element.GetString(), out var enabled) => enabled,
        string enabledText when bool.TryParse(enabledText, out var enabled) => enabled,
        _ => throw new ArgumentException("Black-screen payload has invalid enabled state.", nameof(message))
    };

    /// <summary>
    /// Requires a connected session with clipboard sync active and throws otherwise. When the
    /// coordinator declines the text through TryPrepareLocalSend, nothing is sent and no error is
    /// raised.
    /// </summary>
    public async Task SendClipboardTextAsync(string text)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(text);

        if (_activeOptions is null || State != RemoteSessionState.Connected || !_clipboardSync.IsActive)
            throw new InvalidOperationException("Clipboard sync is not available without an active signaling session.");

        if (!_clipboardSync.TryPrepareLocalSend(text, out var outbound))
            return;

        await _signaling.SendClipboardAsync(
            _activeOptions.SessionId,
            _activeOptions.TenantId,
            outbound).ConfigureAwait(false);
    }

    /// <summary>
    /// Like the black-screen check, but data must also match the active tenant id. Example: active
    /// tenant "t1" with data {"sessionId":"s1","tenantId":"t2"} gives false. Missing or blank
    /// fields count as a match.
    /// </summary>
    private bool IsClipboardCommandForActiveSession(SignalingMessage message)
    {
        if (_activeOptions is null)
            return false;

        if (!string.IsNullOrWhiteSpace(message.SessionId) &&
            !string.Equals(message.SessionId, _activeOptions.SessionId, StringComparison.Ordinal))
            return false;

        if (message.Payload is null || !message.Payload.TryGetValue("data", out var data) || data is null)
            return true;

        if (data is IDictionary<string, object?> map &&
            (!MatchesActiveSessionField(map, "sessionId", _activeOptions.SessionId) ||
             !MatchesActiveSessionField(map, "tenantId", _activeOptions.TenantId)))
        {
            return false;
        }

        if (data is JsonElement { ValueKind: JsonValueKind.Object } element &&
            (!MatchesActiveSessionProperty(element, "sessionId", _activeOptions.SessionId) ||
             !MatchesActiveSessionProperty(element, "tenantId", _activeOptions.TenantId)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing, null or blank field counts as a match. Non-JSON values are compared through their
    /// ToString text.
    /// </summary>
    private static bool MatchesActiveSessionField(IDictionary<string, object?> map, string fieldName, string expected)
    {
        if (!map.TryGetValue(fieldName, out var sessionIdValue) || sessionIdValue is null)
            return true;

        var sessionId = sessionIdValue is JsonElement textElement && textElement.ValueKind == JsonValueKind.String
            ? textElement.GetString()
            : sessionIdValue.ToString();
        return string.IsNullOrWhiteSpace(sessionId) || string.Equals(sessionId, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing property or a non-string value, such as a number, is ignored and counts as a
    /// match.
    /// </summary>
    private static bool MatchesActiveSessionProperty(JsonElement element, string propertyName, string expected)
    {
        if (!element.TryGetProperty(propertyName, out var valueElement) ||
            valueElement.ValueKind != JsonValueKind.String)
        {
            return true;
        }

        var value = valueElement.GetString();
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when there is no data or no text value. That makes the clipboard case drop the
    /// message instead of overwriting the clipboard with empty content.
    /// </summary>
    private static string? ExtractClipboardText(SignalingMessage message)
    {
        if (message.Payload is null || !message.Payload.TryGetValue("data", out var data) || data is null)
            return null;

        if (data is IDictionary<string, object?> map)
        {
            return map.TryGetValue("text", out var textValue) && textValue is not null
                ? textValue is JsonElement textValueElement && textValueElement.ValueKind == JsonValueKind.String
                    ? textValueElement.GetString()
                    : textValue.ToString()
                : null;
        }

        if (data is JsonElement element && element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("text", out var textElement) &&
            textElement.ValueKind == JsonValueKind.String)
        {
            return textElement.GetString();
        }

        return null;
    }

    /// <summary>
    /// Invokes handlers synchronously; an exception from a handler propagates into whichever
    /// runtime path raised the event.
    /// </summary>
    private void RaiseEvent(string name)
    {
        EventRaised?.Invoke(this, new RemoteSessionEvent(name));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RemoteSessionRuntime));
    }
}
