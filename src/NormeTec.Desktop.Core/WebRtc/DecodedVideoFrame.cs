/*
 * Holds one decoded video frame as packed RGBA bytes with its pixel width, height and a
 * microsecond timestamp, checked on construction so that rows can be read as width times four
 * bytes.
 */
namespace NormeTec.Desktop.Core.WebRtc;

public sealed class DecodedVideoFrame
{
    public DecodedVideoFrame(byte[] rgba, uint width, uint height, ulong timestampUs)
    {
        ArgumentNullException.ThrowIfNull(rgba);

        if (width == 0)
        {
            throw new ArgumentException("Width must be greater than zero.", nameof(width));
        }

        if (height == 0)
        {
            throw new ArgumentException("Height must be greater than zero.", nameof(height));
        }

        // The buffer must hold exactly four bytes per pixel, so 1920x1080 needs 8,294,400 bytes.
        // The checked casts and product throw OverflowException rather than wrapping past int
        // range.
        if (rgba.Length != checked((int)width * (int)height * 4))
        {
            throw new ArgumentException("RGBA buffer length does not match width and height.", nameof(rgba));
        }

        Rgba = rgba;
        Width = width;
        Height = height;
        TimestampUs = timestampUs;
    }

    public byte[] Rgba { get; }

    public uint Width { get; }

    public uint Height { get; }

    public ulong TimestampUs { get; }
}
