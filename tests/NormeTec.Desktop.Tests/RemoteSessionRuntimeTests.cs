/*
 * Runs a host and a technician RemoteSessionRuntime against the shared stub server. Each side is
 * built from fakes that record native state, offers, reconnects and curtain calls. StartPairAsync
 * registers a host, starts the host and then the technician with the same session id and password,
 * and waits until the host reports peer_connected. Event names are queued on each side, and
 * Eventually polls for conditions that arrive asynchronously. Every runtime created is disposed
 * when the test ends.
 */
using System.Collections.Concurrent;
using NormeTec.Desktop.Core.RemoteSession;
using NormeTec.Desktop.Core.Signaling;
using NormeTec.Desktop.Core.WebRtc;

namespace NormeTec.Desktop.Tests;

/// <summary>
/// A host and a technician runtime on one session through the stub. The native engine refuses
/// any OS but Windows, so the WebRTC session and privacy controller are test doubles.
/// </summary>
[Collection(StubServerCollection.Name)]
public sealed class RemoteSessionRuntimeTests : IDisposable
{
    private readonly StubServer _stub;
    /// <summary>
    /// Collects each side's runtime so Dispose can tear down every session a test opened, even when
    /// an assertion fails.
    /// </summary>
    private readonly List<IDisposable> _disposables = new();

    public RemoteSessionRuntimeTests(StubServer stub) => _stub = stub;

    public void Dispose()
    {
        foreach (var disposable in _disposables)
        {
            disposable.Dispose();
        }
    }

    [Fact]
    public async Task ClipboardTextCrossesOnceAndIsNotEchoed()
    {
        var (host, technician, sessionId, password) = await StartPairAsync();
        // A third client joins the session as a technician only to record the signaling messages,
        // so the test can see what the host actually sends.
        using var observer = new SignalingClient(_stub.Endpoint);
        var observed = StubServer.RecordMessages(observer);
        await observer.ConnectAsync();
        await observer.JoinSessionAsync(sessionId, RemoteSessionRole.Technician, password);
        var hostReceived = new ConcurrentQueue<string>();
        host.Runtime.ClipboardTextReceived += (_, text) => hostReceived.Enqueue(text);

        // The technician's text reaches the host once. The host then offers the same text back,
        // which the coordinator drops as an echo, and its own new text goes out once.
        await technician.Runtime.SendClipboardTextAsync("copied on the technician");
        await Eventually.TrueAsync(() => hostReceived.Count == 1, "the host receives the clipboard text");
        await host.Runtime.SendClipboardTextAsync("copied on the technician");
        await host.Runtime.SendClipboardTextAsync("copied on the host");
        await Eventually.TrueAsync(() => observed.Any(m => m.Event == "session.clipboard" && m.Role == "host"), "the host's own text goes out");

        Assert.Equal("copied on the technician", hostReceived.Single());
        var fromHost = observed.Where(m => m.Event == "session.clipboard" && m.Role == "host").ToList();
        Assert.Single(fromHost);
        // The single host clipboard message carries the host's new text, which shows the echoed
        // text never left.
        Assert.Contains("copied on the host", fromHost[0].Payload["data"].ToString());
    }

    [Fact]
    public async Task TechnicianTogglesTheHostBlackScreen()
    {
        var (host, technician, _, _) = await StartPairAsync();

        await technician.Runtime.RequestBlackScreenAsync(true);
        await Eventually.TrueAsync(() => host.Privacy.Calls.Contains("enable"), "the host's curtain is enabled");
        await technician.Runtime.RequestBlackScreenAsync(false);
        await Eventually.TrueAsync(() => host.Privacy.Calls.Contains("disable"), "the host's curtain is disabled");

        // Only the host's privacy controller is used, and in order: create when the session
        // starts, then enable and disable on request. The host itself cannot request a black
        // screen.
        Assert.Equal(new[] { "create", "enable", "disable" }, host.Privacy.Calls);
        Assert.Empty(technician.Privacy.Calls);
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Runtime.RequestBlackScreenAsync(true));
    }

    [Fact]
    public async Task WrongPasswordFailsOnlyTheTechnician()
    {
        var (sessionId, password) = await _stub.RegisterHostAsync();
        var host = await StartAsync(RemoteSessionRole.Host, sessionId, password);
        var hostEventCount = host.Events.Count;

        var technician = Create();
        // The failed start's exception is ignored here; what matters is the events and state that
        // follow.
        await Record.ExceptionAsync(() => technician.Runtime.StartAsync(Options(RemoteSessionRole.Technician, sessionId, "wrong")));
        await Eventually.TrueAsync(() => technician.Events.Contains("signaling_error"), "the technician gets a signaling error");
        // Leaves time for any event wrongly sent to the host to arrive before counting its events.
        await Task.Delay(300);

        Assert.Equal(RemoteSessionState.Failed, technician.Runtime.State);
        Assert.Equal(hostEventCount, host.Events.Count);
        Assert.Equal(RemoteSessionState.Connected, host.Runtime.State);
    }

    [Fact]
    public async Task TechnicianDisconnectEndsTheHostSession()
    {
        var (host, technician, _, _) = await StartPairAsync();

        // One side disconnecting ends the session on both, and neither reconnects.
        await technician.Runtime.DisconnectAsync("done");
        await Eventually.TrueAsync(() => host.Events.Contains("disconnected"), "the host hears the disconnect");

        Assert.Equal(RemoteSessionState.Disconnected, host.Runtime.State);
        Assert.Equal(RemoteSessionState.Disconnected, technician.Runtime.State);
    }

    [Fact]
    public async Task NativeFailureReconnectsTheHostOnce()
    {
        var (host, technician, _, _) = await StartPairAsync();

        // Native state 4 on the host's connection starts one automatic reconnect, which sends a
        // renegotiation offer taken from CreateOfferOrNull to the technician. The technician does
        // not reconnect itself.
        host.WebRtc.RaiseNativeState(4);
        await Eventually.TrueAsync(() => host.Events.Contains("reconnected"), "the host reconnects");
        await Eventually.TrueAsync(() => technician.WebRtc.Offers.Count == 1, "the technician gets the renegotiation offer");

        Assert.Equal(1, host.Runtime.AutomaticReconnectStarts);
        Assert.Equal(1, host.WebRtc.Reconnects);
        Assert.Equal(RemoteSessionState.Connected, host.Runtime.State);
        Assert.Equal(0, technician.Runtime.AutomaticReconnectStarts);
        Assert.Equal(0, technician.WebRtc.Reconnects);
        Assert.Equal(RemoteSessionState.Connected, technician.Runtime.State);
    }

    [Fact]
    public async Task TechnicianConnectionLossMakesTheHostReconnect()
    {
        var (host, technician, _, _) = await StartPairAsync();

        // Disposing the technician drops its connection; the host reports peer_reconnecting and
        // later reconnected.
        technician.Runtime.Dispose();
        await Eventually.TrueAsync(() => host.Events.Contains("reconnected"), "the host reconnects");

        var afterLoss = host.Events.SkipWhile(name => name != "peer_reconnecting").ToList();
        Assert.Contains("reconnected", afterLoss);
        Assert.Equal(RemoteSessionState.Connected, host.Runtime.State);
    }

    [Fact]
    public async Task PeerArrivalAfterAFatalSignalingErrorRestartsClipboardSync()
    {
        var (host, _, sessionId, _) = await StartPairAsync();

        // A SESSION_CLOSED error fails the runtime and stops clipboard sync; a later peer_joined
        // from the technician makes it Connected again and restarts sync.
        await host.Runtime.HandleSignalingMessageAsync(new SignalingMessage("session.error", sessionId, "server", new Dictionary<string, object> { ["code"] = "SESSION_CLOSED" }));
        Assert.Equal(RemoteSessionState.Failed, host.Runtime.State);
        Assert.False(host.Runtime.IsClipboardSyncActive);

        await host.Runtime.HandleSignalingMessageAsync(new SignalingMessage("session.peer_joined", sessionId, "technician", new Dictionary<string, object>()));
        Assert.Equal(RemoteSessionState.Connected, host.Runtime.State);
        Assert.True(host.Runtime.IsClipboardSyncActive);
    }

    [Fact]
    public async Task StartupFailureAfterWebRtcStartRetiresTheSession()
    {
        var (sessionId, password) = await _stub.RegisterHostAsync();
        var host = Create();
        // The curtain's enable fails while the session starts with privacy required, after WebRTC
        // has already started.
        host.Privacy.FailEnable = true;

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Runtime.StartAsync(Options(RemoteSessionRole.Host, sessionId, password, requirePrivacy: true)));
        // A native failure after the failed start must not start a reconnect, and the WebRTC
        // session stays stopped.
        host.WebRtc.RaiseNativeState(4);

        Assert.Equal(RemoteSessionState.Failed, host.Runtime.State);
        Assert.Equal(WebRtcConnectionState.Disconnected, host.WebRtc.State);
        Assert.Equal(0, host.Runtime.AutomaticReconnectStarts);
    }

    [Fact]
    public async Task ReconnectFailsWhenTheRequiredCurtainCannotBeRestored()
    {
        var (sessionId, password) = await _stub.RegisterHostAsync();
        var host = Create();
        // The start succeeds with the curtain, and the failure is switched on only before the
        // reconnect.
        Assert.True(await host.Runtime.StartAsync(Options(RemoteSessionRole.Host, sessionId, password, requirePrivacy: true)));
        host.Privacy.FailEnable = true;

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Runtime.ReconnectAsync());

        // The reconnect throws and does not report reconnected, so the session does not look
        // connected without its curtain.
        Assert.NotEqual(RemoteSessionState.Connected, host.Runtime.State);
        Assert.DoesNotContain("reconnected", host.Events);
    }

    private async Task<(Side Host, Side Technician, string SessionId, string Password)> StartPairAsync()
    {
        var (sessionId, password) = await _stub.RegisterHostAsync();
        var host = await StartAsync(RemoteSessionRole.Host, sessionId, password);
        var technician = await StartAsync(RemoteSessionRole.Technician, sessionId, password);
        // The host only reports peer_connected after the technician has joined, so both sides are
        // live when the pair is returned.
        await Eventually.TrueAsync(() => host.Events.Contains("peer_connected"), "the host sees the technician");
        return (host, technician, sessionId, password);
    }

    private async Task<Side> StartAsync(RemoteSessionRole role, string sessionId, string password)
    {
        var side = Create();
        // Asserts a successful start, so any test using a pair stops early if joining fails.
        Assert.True(await side.Runtime.StartAsync(Options(role, sessionId, password)));
        return side;
    }

    private Side Create()
    {
        var side = new Side(_stub.Endpoint);
        _disposables.Add(side.Runtime);
        return side;
    }

    private RemoteSessionOptions Options(RemoteSessionRole role, string sessionId, string token, bool requirePrivacy = false) =>
        new(sessionId, sessionId, role.ToString(), role, token, _stub.Endpoint, requirePrivacy);

    /// <summary>
    /// Property initializers run before the constructor body, so the fakes already exist when the
    /// runtime is built around them.
    /// </summary>
    private sealed class Side
    {
        public Side(string endpoint)
        {
            Runtime = new RemoteSessionRuntime(endpoint, WebRtc, Privacy);
            // Only event names are kept, in arrival order, for checks like Contains and SkipWhile.
            Runtime.EventRaised += (_, e) => Events.Enqueue(e.Name);
        }

        public FakeWebRtcSession WebRtc { get; } = new();

        public FakePrivacyController Privacy { get; } = new();

        public RemoteSessionRuntime Runtime { get; }

        public ConcurrentQueue<string> Events { get; } = new();
    }

    /// <summary>
    /// Records offers and reconnects instead of driving a native connection; StartAsync and
    /// StopAsync only set the state.
    /// </summary>
    private sealed class FakeWebRtcSession : IWebRtcSession
    {
        public event Action<int, string>? ConnectionStateChanged;

        public WebRtcConnectionState State { get; private set; }

        public ConcurrentQueue<string> Offers { get; } = new();

        public int Reconnects { get; private set; }

        /// <summary>
        /// Raises the native connection-state callback with the given numeric state, as the runtime
        /// would receive it from the engine.
        /// </summary>
        public void RaiseNativeState(int state) => ConnectionStateChanged?.Invoke(state, "test");

        public Task StartAsync(bool sendsVideo = false)
        {
            State = WebRtcConnectionState.Connected;
            return Task.CompletedTask;
        }

        public Task HandleOfferAsync(string payload)
        {
            Offers.Enqueue(payload);
            return Task.CompletedTask;
        }

        public Task HandleAnswerAsync(string payload) => Task.CompletedTask;

        public Task HandleIceCandidateAsync(string payload) => Task.CompletedTask;

        public Task ReconnectAsync()
        {
            Reconnects++;
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            State = WebRtcConnectionState.Disconnected;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always returns an offer, so a reconnect has a renegotiation payload to send.
        /// </summary>
        public string? CreateOfferOrNull() => "v=0 renegotiation";

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Records the curtain calls by name, and can make EnableAsync fail on demand.
    /// </summary>
    private sealed class FakePrivacyController : IPrivacyController
    {
        public List<string> Calls { get; } = new();

        public bool FailEnable { get; set; }

        public Task CreateAsync(string sessionId, string tenantId, string actorId) => Record("create");

        /// <summary>
        /// When FailEnable is set, the task faults with InvalidOperationException, and nothing is
        /// recorded.
        /// </summary>
        public Task EnableAsync(string sessionId, string tenantId, string actorId) =>
            FailEnable ? Task.FromException(new InvalidOperationException("curtain unavailable")) : Record("enable");

        public Task DisableAsync(string sessionId, string tenantId, string actorId) => Record("disable");

        public void Dispose()
        {
        }

        private Task Record(string call)
        {
            // Locked because the runtime may call the controller from signaling threads while the
            // test reads the list.
            lock (Calls)
            {
                Calls.Add(call);
            }

            return Task.CompletedTask;
        }
    }
}
