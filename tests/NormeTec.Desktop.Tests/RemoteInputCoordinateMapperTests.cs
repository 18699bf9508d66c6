/*
 * Tests RemoteInputCoordinateMapper.MapToFramePixels, which turns a point in the view into a frame
 * pixel, drops points in the letterbox bars, clamps the edges, and returns null without a frame or
 * a layout.
 */
using NormeTec.Desktop.Core.RemoteSession;

namespace NormeTec.Desktop.Tests;

public class RemoteInputCoordinateMapperTests
{
    // A 100x100 frame in a 200x100 host is shown at scale 1 with 50 px bars left and right.
    [Theory]
    [InlineData(10, 50, null, null)]
    [InlineData(199, 50, null, null)]
    [InlineData(50, 0, 0, 0)]
    [InlineData(100, 25, 50, 25)]
    [InlineData(150, 100, 99, 99)]
    public void MapToFramePixels_DropsTheLetterboxAndClampsTheEdges(double x, double y, int? expectedX, int? expectedY)
    {
        // Scale is min(200/100, 100/100) = 1, so (100,25) lands on frame pixel (50,25), and
        // (150,100) clamps to (99,99).
        var mapped = RemoteInputCoordinateMapper.MapToFramePixels(x, y, 200, 100, 100, 100);

        Assert.Equal(expectedX, mapped?.X);
        Assert.Equal(expectedY, mapped?.Y);
    }

    [Fact]
    public void MapToFramePixels_ReturnsNullBeforeAnyFrameOrLayout()
    {
        // A 0x0 frame or a 0x0 host gives null rather than dividing by zero.
        Assert.Null(RemoteInputCoordinateMapper.MapToFramePixels(10, 10, 200, 100, 0, 0));
        Assert.Null(RemoteInputCoordinateMapper.MapToFramePixels(10, 10, 0, 0, 100, 100));
    }
}
