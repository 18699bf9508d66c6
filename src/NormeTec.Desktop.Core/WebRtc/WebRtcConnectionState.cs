/*
 * Connection states of a WebRTC session, from disconnected to disposed.
 */
namespace NormeTec.Desktop.Core.WebRtc;

public enum WebRtcConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed,
    Disposed
}
