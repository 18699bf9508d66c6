/*
 * WebRTC peer session contract: it starts with optional video sending and applies remote offers,
 * answers and ICE candidates. State changes are reported as an integer and a string, and
 * CreateOfferOrNull may return null.
 */
using System;
using System.Threading.Tasks;

namespace NormeTec.Desktop.Core.WebRtc;

public interface IWebRtcSession : IDisposable
{
    event Action<int, string>? ConnectionStateChanged;

    WebRtcConnectionState State { get; }
    Task StartAsync(bool sendsVideo = false);
    Task HandleOfferAsync(string payload);
    Task HandleAnswerAsync(string payload);
    Task HandleIceCandidateAsync(string payload);
    Task ReconnectAsync();
    Task StopAsync();
    string? CreateOfferOrNull();
}
