/*
 * These tests check ViewportTransform's arithmetic without a device. They fit a frame into a wider
 * view and into a taller view, then zoom and pan it and map points from frame to view and back.
 */
using AltRDP.Core.Viewport;
using Xunit;

namespace AltRDP.Media.Tests;

public class ViewportTransformTests
{
    [Fact]
    public void FitsIntoAWiderViewWithPillarbox()
    {
        // 4:3 frame in a 16:9 view: full height, centred horizontally.
        var (x, y, w, h) = new ViewportTransform(640, 480, 1280, 720, 1.0, 0, 0).VideoRect();
        // Fit is min(1280/640, 720/480) = 1.5, giving 960x720, centred at x = (1280-960)/2 = 160.
        Assert.Equal((160.0, 0.0, 960.0, 720.0), (x, y, w, h));
    }

    [Fact]
    public void FitsIntoATallerViewWithLetterbox()
    {
        // 16:9 frame in a 4:3 view: full width, centred vertically.
        var (x, y, w, h) = new ViewportTransform(1920, 1080, 800, 600, 1.0, 0, 0).VideoRect();
        Assert.Equal((0.0, 75.0, 800.0, 450.0), (x, y, w, h));
    }

    [Fact]
    public void ZoomScalesAboutTheViewCentreThenPans()
    {
        var t = new ViewportTransform(1920, 1080, 800, 600, 2.0, 30, -40);
        // Fit is min(800/1920, 600/1080) = 5/12, so at zoom 2 the video is 1600x900. It sits at
        // (800-1600)/2 = -400 and (600-900)/2 = -150 before the pan is added.
        Assert.Equal((-400.0 + 30, -150.0 - 40, 1600.0, 900.0), t.VideoRect());

        // Round trip, also over the bars (no clamping).
        foreach (var (fx, fy) in new[] { (0.0, 0.0), (1234.5, 678.25), (-100.0, 2000.0) })
        {
            var (vx, vy) = t.FrameToView(fx, fy);
            var (bx, by) = t.ViewToFrame(vx, vy);
            Assert.Equal(fx, bx, 9);
            Assert.Equal(fy, by, 9);
        }
        // Frame origin lands on the video rect's top-left corner.
        Assert.Equal((-370.0, -190.0), t.FrameToView(0, 0));
    }
}
