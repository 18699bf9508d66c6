/*
 * Runs an Engine.IO v4 / Socket.IO client over a single ClientWebSocket to exchange remote-session
 * signaling events. ConnectAsync opens the socket and starts a background receive loop that
 * performs the handshake: it reads the Engine.IO open packet, sends the namespace connect, and
 * completes a readiness task when the server acknowledges. JoinSessionAsync then sends
 * "session.join" and records the session id, role and token, which every routed Send*Async call
 * and ReconnectAsync reuse. Incoming event packets become SignalingMessage instances passed to
 * MessageReceived, and state changes are raised through ConnectionStateChanged. Calls must go
 * ConnectAsync, then JoinSessionAsync, before any routed send; otherwise the sends throw for a
 * missing role or a closed socket.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text;
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.Core.Signaling;

public sealed class SignalingClient
    : ISignalingClient,
        IDisposable
{
    /// <summary>
    /// The endpoint as given: its host, port and scheme are reused for the socket URL, while its
    /// path becomes the Socket.IO namespace.
    /// </summary>
    private readonly Uri _endpoint;
    private readonly Uri _socketIoEndpoint;
    private readonly string _namespace;
    /// <summary>
    /// Cancelled only by Dispose; it aborts lock waits, sends, receives and the receive loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// ClientWebSocket allows only one send in flight, so every outgoing frame goes through this
    /// lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Keeps concurrent ConnectAsync calls from building two sockets at once.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Makes the "already joined?" check and the join send one step, so parallel joins send once.
    /// </summary>
    private readonly SemaphoreSlim _joinLock = new(1, 1);

    private ClientWebSocket? _socket;
    private Task? _receiveLoop;
    /// <summary>
    /// Both readiness sources are replaced on each connect attempt and completed or faulted by the
    /// receive loop.
    /// </summary>
    private TaskCompletionSource<bool>? _engineOpenSource;
    private TaskCompletionSource<bool>? _namespaceConnectedSource;
    /// <summary>
    /// Read from the environment on every use: missing or unparsable text gives 10, and the value
    /// is clamped to 1–10 seconds, so "30" becomes 10 and "0.5" becomes 1.
    /// </summary>
    private static TimeSpan NamespaceConnectionTimeout =>
        TimeSpan.FromSeconds(
            Math.Clamp(
                double.TryParse(
                    Environment.GetEnvironmentVariable(
                        "NORMETEC_SIGNALING_NAMESPACE_TIMEOUT_SECONDS"),
                    out var configuredSeconds)
                    ? configuredSeconds
                    : 10,
                1,
                10));

    private string? _engineSessionId;
    /// <summary>
    /// Session context survives DisconnectAsync and socket replacement so ReconnectAsync can rejoin
    /// with it.
    /// </summary>
    private string? _joinedSessionId;
    private string? _joinedRole;
    private string? _sessionAuthToken;
    /// <summary>
    /// Volatile because the receive loop writes it on another thread while callers read it.
    /// </summary>
    private volatile bool _namespaceConnected;

    /// <summary>
    /// Ensures the namespace connect is sent once per socket even if an open packet arrives again.
    /// </summary>
    private bool _namespaceConnectSent;
    /// <summary>
    /// True only after a join went out on the current socket; every socket teardown resets it so
    /// the next join is sent again.
    /// </summary>
    private bool _joinSentForConnection;
    private bool _disposed;

    public SignalingClient(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("Endpoint is required.", nameof(endpoint));
        }

        _endpoint = new Uri(endpoint);
        // A URI with no path gives "/", the root namespace.
        _namespace = _endpoint.AbsolutePath.Length == 0
            ? "/"
            : _endpoint.AbsolutePath;
        _socketIoEndpoint = BuildSocketIoEndpoint(_endpoint);
        SetState(SignalingConnectionState.Disconnected);
    }

    public SignalingConnectionState State { get; private set; }

    public event Func<SignalingMessage, Task>? MessageReceived;
    public event Action<SignalingConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Raises the event only on a real change, so the several paths that set Disconnected produce
    /// one notification.
    /// </summary>
    private void SetState(SignalingConnectionState state)
    {
        if (State != state)
        {
            State = state;
            ConnectionStateChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Returns at once if the socket is open and the namespace acknowledged; otherwise it tears
    /// down any old socket, resets per-connection flags and waits for the handshake that the
    /// receive loop drives. Any failure, including the timeout, sets Disconnected, drops the socket
    /// and rethrows.
    /// </summary>
    public async Task ConnectAsync()
    {
        ThrowIfDisposed();

        await _connectionLock.WaitAsync(_cts.Token);
        try
        {
            if (
                _socket is not null &&
                _socket.State == WebSocketState.Open &&
                _namespaceConnected)
            {
                return;
            }

            await DisposeSocketAsync();

            // Fresh sources keep a result or fault from an earlier attempt from satisfying this
            // wait.
            _engineOpenSource = CreateReadinessSource();
            _namespaceConnectedSource = CreateReadinessSource();
            _engineSessionId = null;
            _namespaceConnected = false;
            _namespaceConnectSent = false;
            _joinSentForConnection = false;

            SetState(SignalingConnectionState.Connecting);

            var socket = new ClientWebSocket();
            await socket.ConnectAsync(_socketIoEndpoint, _cts.Token);
            // Assigned only after the connect succeeds, because the receive loop reads _socket to
            // decide whether to keep running.
            _socket = socket;
            WriteDiagnostic("websocket.connected", socketState: socket.State.ToString());

            // The loop must start before the wait, since it is the loop that answers the open
            // packet and receives the ack.
            _receiveLoop = Task.Run(ReceiveLoopAsync, _cts.Token);

            await WaitForReadinessAsync(
                _namespaceConnectedSource.Task,
                NamespaceConnectionTimeout,
                "Socket.IO namespace connection timed out.");

            SetState(SignalingConnectionState.Connected);
        }
        catch (Exception exception)
        {
            SetState(SignalingConnectionState.Disconnected);
            WriteDiagnostic(
                "websocket.connect.exception",
                exception,
                socketState: _socket?.State.ToString());

            await DisposeSocketAsync();
            throw;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Only stores the token for ReconnectAsync; nothing is sent, and a later join overwrites it.
    /// </summary>
    public Task AuthenticateAsync(string token)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Token is required.", nameof(token));
        }

        _sessionAuthToken = token;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits for the namespace, then under the join lock sends "session.join" with the role
    /// lowercased, so Technician becomes "technician", which TryParseRole accepts on reconnect.
    /// </summary>
    public async Task JoinSessionAsync(
        string sessionId,
        RemoteSessionRole role,
        string token)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required.", nameof(sessionId));
        }

        await WaitForNamespaceAsync();

        await _joinLock.WaitAsync(_cts.Token);
        try
        {
            var roleText = role.ToString().ToLowerInvariant();

            // A repeat join for the same session and role on this connection is skipped, even if
            // the token differs.
            if (
                _joinSentForConnection &&
                string.Equals(_joinedSessionId, sessionId, StringComparison.Ordinal) &&
                string.Equals(_joinedRole, roleText, StringComparison.Ordinal))
            {
                return;
            }

            var joinPayload = new
            {
                sessionId,
                role = roleText,
                token
            };

            // Recorded before the send, so a failed send still leaves context for ReconnectAsync
            // while the flag below stays false and the next call retries.
            _joinedSessionId = sessionId;
            _joinedRole = roleText;
            _sessionAuthToken = token;

            await SendSocketIoEventAsync(
                "session.join",
                joinPayload);

            _joinSentForConnection = true;
        }
        finally
        {
            _joinLock.Release();
        }
    }

    /// <summary>
    /// The payload string is wrapped as the envelope's data and so is serialized as a JSON string,
    /// not parsed.
    /// </summary>
    public Task SendOfferAsync(
        string sessionId,
        string payload)
    {
        return SendRouteEventAsync(
            "session.offer",
            sessionId,
            payload);
    }

    public Task SendAnswerAsync(
        string sessionId,
        string payload)
    {
        return SendRouteEventAsync(
            "session.answer",
            sessionId,
            payload);
    }

    public Task SendIceCandidateAsync(
        string sessionId,
        string payload)
    {
        return SendRouteEventAsync(
            "session.ice-candidate",
            sessionId,
            payload);
    }

    public Task SendConnectionStateAsync(
        string sessionId,
        string state)
    {
        return SendRouteEventAsync(
            "session.connected",
            sessionId,
            new { state });
    }

    /// <summary>
    /// System.Text.Json writes the timestamp as an ISO 8601 string.
    /// </summary>
    public Task SendHeartbeatAsync(string sessionId)
    {
        return SendRouteEventAsync(
            "session.heartbeat",
            sessionId,
            new { timestampUtc = DateTimeOffset.UtcNow });
    }

    public Task SendClipboardAsync(
        string sessionId,
        string tenantId,
        string text)
    {
        return SendRouteEventAsync(
            "session.clipboard",
            sessionId,
            new
            {
                sessionId,
                tenantId,
                text
            });
    }

    public Task SendBlackScreenAsync(
        string sessionId,
        bool enabled)
    {
        return SendRouteEventAsync(
            "session.black-screen",
            sessionId,
            new
            {
                sessionId,
                enabled
            });
    }

    /// <summary>
    /// Best-effort: tries a routed "session.disconnect", swallows any error, then aborts without a
    /// close handshake. The joined session context is kept, so ReconnectAsync can still rejoin.
    /// </summary>
    public async Task DisconnectAsync(string reason)
    {
        ThrowIfDisposed();

        if (!string.IsNullOrWhiteSpace(_joinedSessionId))
        {
            try
            {
                await SendRouteEventAsync(
                    "session.disconnect",
                    _joinedSessionId,
                    new { reason });

                // Short pause so the disconnect frame can leave before Abort tears the connection
                // down.
                await Task.Delay(100);
            }
            catch
            {
            }
        }

        _socket?.Abort();
        _socket?.Dispose();
        _socket = null;
        _namespaceConnected = false;
        _namespaceConnectSent = false;
        _joinSentForConnection = false;

        SetState(SignalingConnectionState.Disconnected);
    }

    /// <summary>
    /// Needs the session id, role and token from an earlier join or AuthenticateAsync, and throws
    /// if any is blank.
    /// </summary>
    public Task ReconnectAsync()
    {
        ThrowIfDisposed();

        if (
            string.IsNullOrWhiteSpace(_joinedSessionId) ||
            string.IsNullOrWhiteSpace(_joinedRole) ||
            string.IsNullOrWhiteSpace(_sessionAuthToken))
        {
            throw new InvalidOperationException(
                "Session context is not available for reconnect.");
        }

        return ReconnectInternalAsync(
            _joinedSessionId,
            _joinedRole,
            _sessionAuthToken);
    }

    /// <summary>
    /// Rebuilds the socket through ConnectAsync if it is unusable, or else announces
    /// "session.reconnecting" on the live one; then it clears the join flag so the join is resent
    /// even for the same session, and sets Connected.
    /// </summary>
    private async Task ReconnectInternalAsync(
        string sessionId,
        string roleText,
        string authToken)
    {
        if (
            _socket is null ||
            _socket.State != WebSocketState.Open ||
            !_namespaceConnected)
        {
            _socket?.Abort();
            _socket?.Dispose();
            _socket = null;
            _namespaceConnected = false;
            _namespaceConnectSent = false;
            _joinSentForConnection = false;

            await ConnectAsync();
        }
        else if (!string.IsNullOrWhiteSpace(_joinedSessionId))
        {
            // Not awaited: a failure of this notice does not stop the rejoin below.
            _ = SendRouteEventAsync(
                "session.reconnecting",
                _joinedSessionId,
                new { state = "reconnecting" });
        }

        // Parsed after the connect, so an invalid stored role still reconnects the socket before
        // throwing.
        if (!TryParseRole(roleText, out var role))
        {
            throw new InvalidOperationException(
                "Session role is invalid for reconnect.");
        }

        // Forces JoinSessionAsync past its duplicate-join shortcut.
        _joinSentForConnection = false;

        await JoinSessionAsync(
            sessionId,
            role,
            authToken);

        SetState(SignalingConnectionState.Connected);
    }

    /// <summary>
    /// Idempotent. Cancelling the token ends the receive loop and pending waits, and the loop's
    /// finally sees _disposed and leaves the Disposed state alone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cts.Cancel();

        _socket?.Dispose();
        _socket = null;
        _namespaceConnected = false;
        _namespaceConnectSent = false;
        _joinSentForConnection = false;
        SetState(SignalingConnectionState.Disposed);
    }

    /// <summary>
    /// Wraps data as {sessionId, fromRole, data}; throws until a join has set the role.
    /// </summary>
    private async Task SendRouteEventAsync(
        string eventName,
        string sessionId,
        object data)
    {
        if (string.IsNullOrWhiteSpace(_joinedRole))
        {
            throw new InvalidOperationException(
                "Session role is not available for routed signaling events.");
        }

        await SendSocketIoEventAsync(
            eventName,
            new
            {
                sessionId,
                fromRole = _joinedRole,
                data
            });
    }

    /// <summary>
    /// Builds a Socket.IO event: "4" (Engine.IO message) plus "2" (event), the namespace, a comma
    /// and [event, payload], e.g. 42/api/v1/signal,["session.offer",{...}].
    /// </summary>
    private async Task SendSocketIoEventAsync(
        string eventName,
        object payload)
    {
        var packet = JsonSerializer.Serialize(
            new object[]
            {
                eventName,
                payload
            });

        await SendRawAsync("42" + _namespace + "," + packet, "socket.io.event:" + eventName);
    }

    /// <summary>
    /// Takes a snapshot of the socket so a concurrent replacement cannot change the target
    /// mid-send; the whole string goes out as one complete text frame.
    /// </summary>
    private async Task SendRawAsync(string packet, string? packetType = null)
    {
        var socket = _socket;

        if (socket is null || socket.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("Signaling connection is not open.");
        }

        var bytes = Encoding.UTF8.GetBytes(packet);

        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            WriteDiagnostic(
                "packet.sent",
                packetType: packetType ?? DescribePacketType(packet),
                socketState: socket.State.ToString());

            await socket.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                true,
                _cts.Token);
        }
        catch (Exception exception)
        {
            WriteDiagnostic(
                "websocket.send.exception",
                exception,
                packetType ?? DescribePacketType(packet),
                socket.State.ToString());
            throw;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reuses a 64 KB buffer and collects frames until EndOfMessage, so larger messages are
    /// reassembled. Each packet is handled inline, so a slow MessageReceived handler delays reading
    /// the next packet, pings included.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];

        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Read each pass: once DisposeSocketAsync nulls it or the socket leaves Open, the
                // loop exits.
                var socket = _socket;

                if (socket is null || socket.State != WebSocketState.Open)
                {
                    break;
                }

                using var stream = new MemoryStream();

                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer),
                        _cts.Token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        WriteDiagnostic(
                            "websocket.close.received",
                            socketState: socket.State.ToString());
                        SetState(SignalingConnectionState.Disconnected);
                        return;
                    }

                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var packet = Encoding.UTF8.GetString(
                    stream.ToArray());

                await HandleIncomingPacketAsync(packet);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            SetState(SignalingConnectionState.Disconnected);
            WriteDiagnostic(
                "receive_loop.exception",
                exception,
                socketState: _socket?.State.ToString());
            // Faulting the sources makes a pending connect wait fail at once instead of timing
            // out; TrySet leaves already-completed sources unchanged.
            _engineOpenSource?.TrySetException(exception);
            _namespaceConnectedSource?.TrySetException(exception);
        }
        finally
        {
            // Marks the namespace down when the loop ends for any reason other than Dispose or
            // cancellation.
            if (
                !_disposed &&
                !_cts.IsCancellationRequested)
            {
                _namespaceConnected = false;
                SetState(SignalingConnectionState.Disconnected);
            }
        }
    }

    /// <summary>
    /// Dispatches on the first character, the Engine.IO packet type.
    /// </summary>
    private async Task HandleIncomingPacketAsync(string packet)
    {
        if (string.IsNullOrEmpty(packet))
        {
            return;
        }

        WriteDiagnostic(
            "packet.received",
            packetType: DescribePacketType(packet));

        switch (packet[0])
        {
            // An open packet must be "0" plus a JSON object with a non-blank "sid"; otherwise the
            // throw ends the receive loop and faults the connect wait.
            case '0':
                using (var openDocument = JsonDocument.Parse(
                    packet[1..]))
                {
                    if (
                        openDocument.RootElement.ValueKind !=
                            JsonValueKind.Object ||
                        !openDocument.RootElement.TryGetProperty(
                            "sid",
                            out var engineSessionId) ||
                        engineSessionId.ValueKind !=
                            JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(
                            engineSessionId.GetString()))
                    {
                        throw new InvalidOperationException(
                            "Invalid Engine.IO open packet.");
                    }

                    _engineSessionId = engineSessionId.GetString();
                    WriteDiagnostic("engine.open.received", packetType: "engine.open");
                    _engineOpenSource?.TrySetResult(true);

                    if (!_namespaceConnectSent)
                    {
                        _namespaceConnectSent = true;

                        // The namespace connect is "4" (message) plus "0" (connect), the namespace
                        // and an empty auth object.
                        await SendRawAsync(
                            "40" + _namespace + ",{}",
                            "socket.io.connect");
                    }
                }
                break;

            case '1' when packet == "1":
                WriteDiagnostic("engine.close.received", packetType: "engine.close");
                _namespaceConnected = false;
                SetState(SignalingConnectionState.Disconnected);
                _namespaceConnectedSource?.TrySetException(
                    new InvalidOperationException(
                        "Engine.IO connection closed."));
                break;

            // Engine.IO v4 servers ping and expect a "3" pong, otherwise they drop the connection.
            case '2' when packet == "2":
                WriteDiagnostic("engine.ping.received", packetType: "engine.ping");
                await SendRawAsync("3");
                break;

            // The ack is matched by prefix, so a connect ack for a different namespace is ignored
            // and the connect wait times out. The root namespace is acked without its slash.
            case '4' when packet.StartsWith(
                "40",
                StringComparison.Ordinal):
                if (packet.StartsWith(
                    "40" + _namespace,
                    StringComparison.Ordinal) ||
                    (_namespace == "/" && !packet.StartsWith("40/", StringComparison.Ordinal)))
                {
                    WriteDiagnostic("socketio.namespace.connected", packetType: "socketio.connect.ack");
                    _namespaceConnected = true;
                    SetState(SignalingConnectionState.Connected);
                    _namespaceConnectedSource?.TrySetResult(true);
                }
                break;

            case '4' when packet.StartsWith(
                "43",
                StringComparison.Ordinal):
                // ACK packets are not currently correlated.
                break;

            case '4' when packet.StartsWith(
                "42",
                StringComparison.Ordinal):
            {
                // JSON is taken from the first '['; the text between the prefix and the bracket is
                // not examined.
                var jsonStart = packet.IndexOf('[');

                if (jsonStart < 0)
                {
                    break;
                }

                var json = packet[jsonStart..];

                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                if (
                    root.ValueKind != JsonValueKind.Array ||
                    root.GetArrayLength() == 0)
                {
                    break;
                }

                // A non-string first element makes GetString throw, which the receive loop's catch
                // turns into Disconnected.
                var eventName = root[0].GetString();

                if (string.IsNullOrWhiteSpace(eventName))
                {
                    break;
                }

                Dictionary<string, object?>? data = null;
                string? sessionId = null;
                string? fromRole = null;

                if (root.GetArrayLength() > 1)
                {
                    var payload = root[1];

                    if (payload.ValueKind == JsonValueKind.Object)
                    {
                        // Values deserialize as JsonElement, whose ToString gives a string's text;
                        // {"sessionId":"abc","role":"host"} yields sessionId "abc" and fromRole
                        // "host", with "fromRole" taking precedence over "role".
                        data = JsonSerializer.Deserialize<
                            Dictionary<string, object?>>(
                            payload.GetRawText());

                        if (data is not null)
                        {
                            if (data.TryGetValue("sessionId", out var sessionIdObj) && sessionIdObj is not null)
                            {
                                sessionId = sessionIdObj.ToString();
                            }

                            if (data.TryGetValue("fromRole", out var fromRoleObj) && fromRoleObj is not null)
                            {
                                fromRole = fromRoleObj.ToString();
                            }
                            else if (data.TryGetValue("role", out var roleObj) && roleObj is not null)
                            {
                                fromRole = roleObj.ToString();
                            }
                        }
                    }
                }

                if (MessageReceived is not null)
                {
                    // Invoking a multicast Func returns only the last subscriber's Task, so only
                    // that one is awaited.
                    await MessageReceived(
                        new SignalingMessage(
                            eventName,
                            sessionId,
                            fromRole,
                            data));
                }

                break;
            }
        }
    }
    private static Uri BuildSocketIoEndpoint(Uri endpoint)
    {
        var builder = new UriBuilder(endpoint)
        {
            Path = "/socket.io/",
            Query = "EIO=4&transport=websocket"
        };

        return builder.Uri;
    }

    /// <summary>
    /// Case-insensitive; on failure it returns false with Technician in the out value.
    /// </summary>
    private static bool TryParseRole(
        string value,
        out RemoteSessionRole role)
    {
        if (string.Equals(
            value,
            "technician",
            StringComparison.OrdinalIgnoreCase))
        {
            role = RemoteSessionRole.Technician;
            return true;
        }

        if (string.Equals(
            value,
            "host",
            StringComparison.OrdinalIgnoreCase))
        {
            role = RemoteSessionRole.Host;
            return true;
        }

        role = RemoteSessionRole.Technician;
        return false;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(
                nameof(SignalingClient));
        }
    }


    /// <summary>
    /// Used only for diagnostics. The Socket.IO prefixes are checked first, then exact Engine.IO
    /// packets; "0{...}" is not exactly "0", so it reports "engine.0".
    /// </summary>
    private static string DescribePacketType(string packet)
    {
        if (packet.StartsWith("40", StringComparison.Ordinal)) return "socketio.connect";
        if (packet.StartsWith("42", StringComparison.Ordinal)) return "socketio.event";
        if (packet.StartsWith("43", StringComparison.Ordinal)) return "socketio.ack";
        return packet switch { "0" => "engine.open", "1" => "engine.close", "2" => "engine.ping", "3" => "engine.pong", _ when packet.Length > 0 => "engine." + packet[0], _ => "empty" };
    }

    /// <summary>
    /// Writes one JSON line per event to Trace and to standard error, with absent fields written as
    /// null.
    /// </summary>
    private static void WriteDiagnostic(
        string eventName,
        Exception? exception = null,
        string? packetType = null,
        string? socketState = null)
    {
        var message = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["component"] = "SignalingClient",
            ["event"] = eventName,
            ["packetType"] = packetType,
            ["socketState"] = socketState,
            ["exception"] = exception?.ToString(),
            ["innerException"] = exception?.InnerException?.ToString()
        });

        System.Diagnostics.Trace.WriteLine(message);
        Console.Error.WriteLine(message);
    }

    /// <summary>
    /// Returns if already connected and throws if no connect was ever attempted; otherwise it waits
    /// on the current source, which rethrows a fault left by a failed attempt.
    /// </summary>
    private async Task WaitForNamespaceAsync()
    {
        if (_namespaceConnected)
        {
            return;
        }

        if (_namespaceConnectedSource is null)
        {
            throw new InvalidOperationException("Signaling namespace is not connected.");
        }

        await WaitForReadinessAsync(
            _namespaceConnectedSource.Task,
            NamespaceConnectionTimeout,
            "Socket.IO namespace is not ready.");
    }

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult in the receive loop does not run the
    /// waiting caller's code on the loop's thread.
    /// </summary>
    private static TaskCompletionSource<bool> CreateReadinessSource()
    {
        return new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// On timeout the delay wins and TimeoutException is thrown; otherwise awaiting the readiness
    /// task again rethrows its exception if it faulted.
    /// </summary>
    private static async Task WaitForReadinessAsync(
        Task readinessTask,
        TimeSpan timeout,
        string timeoutMessage)
    {
        var completedTask = await Task.WhenAny(
            readinessTask,
            Task.Delay(timeout));

        if (!ReferenceEquals(completedTask, readinessTask))
        {
            throw new TimeoutException(timeoutMessage);
        }

        await readinessTask;
    }

    /// <summary>
    /// Clears the fields first so the receive loop sees null and stops, then aborts without a close
    /// handshake and ignores errors; it completes synchronously.
    /// </summary>
    private async Task DisposeSocketAsync()
    {
        var socket = _socket;
        _socket = null;
        _namespaceConnected = false;
        _namespaceConnectSent = false;
        _joinSentForConnection = false;

        if (socket is null)
        {
            return;
        }

        try
        {
            socket.Abort();
            socket.Dispose();
        }
        catch
        {
        }

        await Task.CompletedTask;
    }
}
