namespace NormeTec.Desktop.Core.RemoteSession;

/// <summary>
/// Maps controller-side pointer positions (control-plane only) into remote frame pixel
/// coordinates. Uses the same uniform-scale + letterbox layout as the video viewer stretch
/// (<c>Viewbox</c> with <c>Uniform</c> inside a fixed-size host).
///
/// Returns <c>null</c> when the pointer is outside the displayed frame (inside the letterbox
/// margin), which the controller should treat as "do not inject" rather than jitter.
/// </summary>
public static class RemoteInputCoordinateMapper
{
    public static (int X, int Y)? MapToFramePixels(
        double controlX,
        double controlY,
        double controlWidth,
        double controlHeight,
        uint frameWidth,
        uint frameHeight)
    {
        if (frameWidth == 0 || frameHeight == 0 || controlWidth <= 0 || controlHeight <= 0)
        {
            return null;
        }

        // Example: 800x600 control and 1920x1080 frame give scale 0.4167, shown size 800x450 and
        // marginY 75, so y=300 maps to row 540.
        var scale = Math.Min(controlWidth / frameWidth, controlHeight / frameHeight);
        if (scale <= 0)
        {
            return null;
        }

        var displayedWidth = frameWidth * scale;
        var displayedHeight = frameHeight * scale;
        var marginX = (controlWidth - displayedWidth) / 2.0;
        var marginY = (controlHeight - displayedHeight) / 2.0;

        var localX = controlX - marginX;
        var localY = controlY - marginY;
        // Points in the letterbox bars are rejected; the far edges themselves still count as
        // inside.
        if (localX < 0 || localY < 0 || localX > displayedWidth || localY > displayedHeight)
        {
            return null;
        }

        // The clamp keeps the far edge, which floors to frameWidth or frameHeight, on the last
        // pixel.
        var px = (int)Math.Clamp(Math.Floor(localX / scale), 0, frameWidth - 1);
        var py = (int)Math.Clamp(Math.Floor(localY / scale), 0, frameHeight - 1);
        return (px, py);
    }
}
