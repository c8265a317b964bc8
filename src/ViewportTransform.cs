namespace AltRDP.Core.Viewport;

/// <summary>
/// Maps between frame and view pixels: the frame fitted into the view (letterbox/pillarbox) and centred,
/// scaled by zoom about the view's centre, then moved by the pan (view px).
/// </summary>
public readonly struct ViewportTransform(int frameW, int frameH, int viewW, int viewH, double zoom, double panX, double panY)
{
    /// <summary>The video's rect in view px.</summary>
    public (double x, double y, double w, double h) VideoRect()
    {
        // The smaller ratio keeps the whole frame visible: 640x480 in 1280x720 gives min(2, 1.5) =
        // 1.5, so 960x720 at x = 160.
        double fit = Math.Min((double)viewW / frameW, (double)viewH / frameH);
        double w = frameW * fit * zoom, h = frameH * fit * zoom;
        // Centring uses the zoomed size, so zoom grows about the view centre, and the pan is added
        // afterwards in view px.
        return ((viewW - w) / 2 + panX, (viewH - h) / 2 + panY, w, h);
    }

    /// <summary>View px → frame coords (not clamped: points over the bars fall outside the frame).</summary>
    public (double x, double y) ViewToFrame(double viewX, double viewY)
    {
        var (x, y, w, h) = VideoRect();
        // This is the exact inverse of FrameToView.
        return ((viewX - x) / w * frameW, (viewY - y) / h * frameH);
    }

    /// <summary>Frame coords → view px.</summary>
    public (double x, double y) FrameToView(double frameX, double frameY)
    {
        var (x, y, w, h) = VideoRect();
        return (x + frameX / frameW * w, y + frameY / frameH * h);
    }
}
