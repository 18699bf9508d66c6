/*
 * Signaling channel for a remote session: it connects, authenticates with a token and joins a
 * session in a role. It relays WebRTC offers, answers and ICE candidates, plus connection state,
 * heartbeat, clipboard and black-screen messages, each as a task keyed by session ID. Incoming
 * messages arrive through async handlers, and reconnect and disconnect are exposed as separate
 * calls.
 */
using System.Threading.Tasks;
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.Core.Signaling;

public interface ISignalingClient : IDisposable
{
    event Func<SignalingMessage, Task>? MessageReceived;
    event Action<SignalingConnectionState>? ConnectionStateChanged;

    SignalingConnectionState State { get; }
    Task ConnectAsync();
    Task AuthenticateAsync(string token);
    Task JoinSessionAsync(string sessionId, RemoteSessionRole role, string token);
    Task SendOfferAsync(string sessionId, string payload);
    Task SendAnswerAsync(string sessionId, string payload);
    Task SendIceCandidateAsync(string sessionId, string payload);
    Task SendConnectionStateAsync(string sessionId, string state);
    Task SendHeartbeatAsync(string sessionId);
    Task SendClipboardAsync(string sessionId, string tenantId, string text);
    Task SendBlackScreenAsync(string sessionId, bool enabled);
    Task DisconnectAsync(string reason);
    Task ReconnectAsync();
}
