/*
 * Connection states reported by the signaling client, including reconnecting and disposed.
 */
namespace NormeTec.Desktop.Core.Signaling;

public enum SignalingConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed,
    Disposed
}
