/*
 * Plays 16-bit little-endian PCM frames by queuing them into a two-second NAudio buffer that an
 * output device reads. The device is chosen at construction: WASAPI shared mode first, then
 * WaveOutEvent if that fails, and none under a test host or when both fail. PlayPcm16Le starts the
 * device on demand, tracks the largest frame size and, while muted, clears the buffer instead of
 * queuing. Dispose stops the device once, and any frame sent after that is ignored.
 */
using NAudio.Wave;
using System;
using System.Reflection;

namespace NormeTec.Desktop.Core.Audio;

/// <summary>
/// Plays PCM16 audio frames received from the remote audio capture pipeline.
/// </summary>
public sealed class AudioSink : IDisposable
{
    private readonly BufferedWaveProvider _bufferedWaveProvider;
    private readonly IWavePlayer? _outputDevice;
    private bool _disposed;

    /// <summary>Largest PCM byte length passed to <see cref="PlayPcm16Le"/> this session (diagnostics).</summary>
    public int LastEnqueuedBytes { get; private set; }

    /// <summary>When true, audible playback is suppressed but the pipeline still runs.</summary>
    public bool IsMuted { get; set; }

    public AudioSink(int sampleRate, int channels, int bitsPerSample, string role = "UNKNOWN")
    {
        // NAudio's WaveFormat takes rate, bits, then channels, which is a different order from
        // this constructor's parameters.
        var format = new WaveFormat(sampleRate, bitsPerSample, channels);

        // Two seconds of 48000 Hz stereo 16-bit audio is 192000 bytes per second times 2, which is
        // 384000 bytes. Bytes past that are dropped instead of throwing. ReadFully pads reads with
        // silence, so the player keeps running when the buffer is empty.
        _bufferedWaveProvider = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };

        IWavePlayer? output = null;
        if (IsRunningUnderTestHost())
        {
            Console.WriteLine($"[{role}][RTP][AUDIO][SPEAKER] test host detected; buffering only (no speaker loopback)");
        }
        else
        {
            try
            {
                // Shared-mode WASAPI with 100 ms latency is tried first; any failure here falls
                // through to WaveOutEvent.
                var player = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
                try
                {
                    player.Init(_bufferedWaveProvider);
                }
                catch
                {
                    // The rejected player still holds the device, so it is released first.
                    player.Dispose();
                    throw;
                }

                output = player;
                Console.WriteLine($"[{role}][RTP][AUDIO][SPEAKER] started WasapiOut device=default sampleRate={sampleRate} channels={channels}");
            }
            catch (Exception ex)
            {
                try
                {
                    // Fallback player with 120 ms latency over three buffers.
                    var fallback = new WaveOutEvent
                    {
                        DesiredLatency = 120,
                        NumberOfBuffers = 3
                    };
                    fallback.Init(_bufferedWaveProvider);
                    output = fallback;
                    Console.WriteLine($"[{role}][RTP][AUDIO][SPEAKER] fallback WaveOutEvent started sampleRate={sampleRate} channels={channels}");
                }
                catch (Exception fallbackEx)
                {
                    output = null;
                    Console.WriteLine($"[{role}][RTP][AUDIO][SPEAKER] playback device unavailable (Wasapi: {ex.Message}, WaveOut: {fallbackEx.Message}); buffering only");
                }
            }
        }

        // A null device means buffering only; PlayPcm16Le still fills the buffer, so BufferedBytes
        // keeps changing.
        _outputDevice = output;
    }

    public int BufferedBytes => _bufferedWaveProvider.BufferedBytes;

    /// <summary>
    /// Reports only that Dispose has not run, not the device's actual playback state.
    /// </summary>
    public bool IsPlaying => !_disposed;

    public void PlayPcm16Le(byte[] pcm)
    {
        if (_disposed || pcm == null || pcm.Length == 0)
        {
            return;
        }

        // A high-water mark: a 960-byte frame after a 1920-byte one leaves 1920.
        LastEnqueuedBytes = Math.Max(LastEnqueuedBytes, pcm.Length);

        if (IsMuted)
        {
            // Muting discards both the backlog and this frame, so unmuting resumes with fresh
            // audio rather than a stale queue.
            _bufferedWaveProvider.ClearBuffer();
            return;
        }

        // Starts the device on the first unmuted frame and restarts it whenever it is not playing.
        if (_outputDevice != null && _outputDevice.PlaybackState != PlaybackState.Playing)
        {
            try
            {
                _outputDevice.Play();
            }
            catch
            {
                // Buffer-only if playback cannot start.
            }
        }

        _bufferedWaveProvider.AddSamples(pcm, 0, pcm.Length);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the device is released, so frames arriving during teardown return early.
        _disposed = true;
        try
        {
            _outputDevice?.Stop();
            _outputDevice?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches "testhost" case-insensitively in the entry assembly name, or else in the app
    /// domain's friendly name.
    /// </summary>
    private static bool IsRunningUnderTestHost()
    {
        var assembly = Assembly.GetEntryAssembly()?.GetName().Name;
        if (!string.IsNullOrEmpty(assembly) && assembly.Contains("testhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase);
    }
}
