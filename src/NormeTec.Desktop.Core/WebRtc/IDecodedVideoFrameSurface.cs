/*
 * Target that draws each decoded video frame passed to Render.
 */
namespace NormeTec.Desktop.Core.WebRtc;

public interface IDecodedVideoFrameSurface
{
    void Render(DecodedVideoFrame frame);
}
