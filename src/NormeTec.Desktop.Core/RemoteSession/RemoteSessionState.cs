/*
 * Lifecycle states of a remote session, from disconnected through failed and disposed.
 */
namespace NormeTec.Desktop.Core.RemoteSession;

public enum RemoteSessionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed,
    Disposed
}
