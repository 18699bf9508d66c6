/*
 * Wraps a native H.264 decoder handle from WebRtcNativeBridge. The constructor creates the handle.
 * Decode passes one encoded sample to native code, copies the RGBA output into a managed array and
 * returns the native buffer. Dispose destroys the handle once. Frames draw their arrays from a
 * ring of eight, so a frame's Rgba contents can be overwritten eight Decode calls later if the
 * output length is unchanged.
 */
using System.Runtime.InteropServices;
using NormeTec.Desktop.Core.Interop;

namespace NormeTec.Desktop.Core.WebRtc;

public sealed class H264Decoder : IDisposable
{
    private readonly WebRtcNativeBridge _bridge;
    private readonly IntPtr _decoderHandle;
    private bool _disposed;
    private int _bufferIndex;
    private readonly byte[][] _reusableBuffers = new byte[8][];

    public H264Decoder(WebRtcNativeBridge? bridge = null)
    {
        _bridge = bridge ?? WebRtcNativeBridge.Load();
        _decoderHandle = _bridge.CreateH264Decoder();
        if (_decoderHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("Failed to create native H264 decoder.");
        }
    }

    public DecodedVideoFrame Decode(byte[] encodedData, ulong timestampUs)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(encodedData);

        // Native code allocates the RGBA output and reports its pointer and byte length through
        // the out parameters. A nonzero result is turned into an exception.
        var result = _bridge.DecodeH264(_decoderHandle, encodedData, out var width, out var height, out var rgbaPtr, out var rgbaLen);
        if (result != 0)
        {
            throw new InvalidOperationException($"Failed to decode H264 sample (result {result}).");
        }

        // Checked conversion throws OverflowException for a reported length beyond int range.
        var length = checked((int)rgbaLen);
        if (rgbaPtr == IntPtr.Zero || length <= 0)
        {
            throw new InvalidOperationException("Native H264 decoder returned an invalid RGBA buffer.");
        }

        try
        {
            // A small ring of reusable buffers avoids allocating a new large buffer per frame.
            var slot = (Interlocked.Increment(ref _bufferIndex) & int.MaxValue) % _reusableBuffers.Length;
            // The slot comes from the incremented counter masked with int.MaxValue, which keeps it
            // non-negative after wrap-around. The first call uses slot 1, then 2 to 7, then 0. A
            // slot's array is replaced only when it is empty or its length differs, for example
            // after a resolution change.
            if (_reusableBuffers[slot] is null || _reusableBuffers[slot].Length != length)
            {
                _reusableBuffers[slot] = new byte[length];
            }

            var rgba = _reusableBuffers[slot];
            Marshal.Copy(rgbaPtr, rgba, 0, length);
            return new DecodedVideoFrame(rgba, width, height, timestampUs);
        }
        finally
        {
            // Runs on success and on every throw after the pointer check, including when
            // DecodedVideoFrame rejects the buffer size, so the native buffer is always handed
            // back.
            _bridge.FreeH264Buffer(rgbaPtr, rgbaLen);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the handle is destroyed, so repeat calls return early and later
        // Decode calls throw ObjectDisposedException.
        _disposed = true;
        if (_decoderHandle != IntPtr.Zero)
        {
            _bridge.DestroyH264Decoder(_decoderHandle);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(H264Decoder));
        }
    }
}
