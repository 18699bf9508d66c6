/*
 * Tests the media pieces that work without the native engine: AudioSink buffering and muting,
 * WebRtcSession state changes without a bridge, and the size check in DecodedVideoFrame.
 */
using NormeTec.Desktop.Core.Audio;
using NormeTec.Desktop.Core.WebRtc;

namespace NormeTec.Desktop.Tests;

public class MediaTests
{
    [Fact]
    public void AudioSink_BuffersUnderTheTestHostAndMutingDropsTheQueue()
    {
        // 48 kHz, two channels, 16-bit samples, so 960 bytes is 240 stereo frames, or 5 ms.
        using var sink = new AudioSink(48000, 2, 16);

        sink.PlayPcm16Le(new byte[960]);
        sink.PlayPcm16Le(new byte[480]);
        // Both chunks stay queued, 960 + 480 = 1440 bytes.
        Assert.Equal(1440, sink.BufferedBytes);
        Assert.Equal(960, sink.LastEnqueuedBytes);

        sink.IsMuted = true;
        // Muting clears the queue, and audio played while muted is not queued.
        sink.PlayPcm16Le(new byte[960]);
        Assert.Equal(0, sink.BufferedBytes);

        sink.Dispose();
        // Playing after Dispose is ignored and does not throw.
        sink.PlayPcm16Le(new byte[960]);
        Assert.Equal(0, sink.BufferedBytes);
    }

    [Fact]
    public async Task WebRtcSession_WithoutABridgeTracksStateAndRefusesNativeCalls()
    {
        // Built without a native bridge: it has no offer and moves through its states, but every
        // native call throws.
        var session = new WebRtcSession();
        Assert.Null(session.CreateOfferOrNull());

        await session.StartAsync(sendsVideo: true);
        Assert.Equal(WebRtcConnectionState.Connected, session.State);
        Assert.Throws<InvalidOperationException>(() => session.SendMouseMove(1, 1));
        Assert.Throws<InvalidOperationException>(() => session.SendKeyDown(0x41));
        Assert.Throws<InvalidOperationException>(() => session.CreateOffer());
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.HandleOfferAsync("v=0"));

        await session.StopAsync();
        Assert.Equal(WebRtcConnectionState.Disconnected, session.State);
        session.Dispose();
        // Dispose moves it to Disposed, after which StartAsync throws ObjectDisposedException.
        Assert.Equal(WebRtcConnectionState.Disposed, session.State);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => session.StartAsync());
    }

    [Fact]
    public void DecodedVideoFrame_RequiresFourBytesPerPixel()
    {
        // A 2x3 frame needs 2*3*4 = 24 bytes. One byte short is rejected, and so is a zero width,
        // even with an empty buffer.
        Assert.Equal(2u, new DecodedVideoFrame(new byte[2 * 3 * 4], 2, 3, 0).Width);
        Assert.Throws<ArgumentException>(() => new DecodedVideoFrame(new byte[2 * 3 * 4 - 1], 2, 3, 0));
        Assert.Throws<ArgumentException>(() => new DecodedVideoFrame(Array.Empty<byte>(), 0, 3, 0));
    }
}
