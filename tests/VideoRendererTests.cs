/*
 * Each test gets its own 1280x720 renderer and a two-slice NV12 texture of seeded random bytes,
 * built in the constructor and released in Dispose. A test renders one slice, then checks what the
 * renderer exposes: the captured bytes, its freeze flag, its zoom and pan, and its swapchain's
 * size and matrix. Transform rebuilds a ViewportTransform from the renderer's current zoom and
 * pan, so zoom and pan checks are made in view pixels. SwapChain reaches the swapchain the same
 * way a UI would, through its native pointer.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using AltRDP.Core.Viewport;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Xunit;

namespace AltRDP.Media.Tests;

/// <summary>The renderer's jobs, run on the Direct3D 11 stand-in off Windows.</summary>
public sealed class VideoRendererTests : IDisposable
{
    private const int W = 100, H = 60;      // Not a multiple of 64: the texture's row pitch is wider.
    /// <summary>
    /// 100*60*3/2 = 9000 bytes per slice: a 6000-byte Y plane, then 3000 bytes of interleaved CbCr
    /// over 30 rows.
    /// </summary>
    private const int FrameSize = W * H * 3 / 2;

    private readonly D3D11Context _context = new();
    private readonly VideoRenderer _renderer;
    /// <summary>
    /// Pinned, so the address taken below stays valid while the texture copies from it; slice 1
    /// starts at byte FrameSize.
    /// </summary>
    private readonly byte[] _slices = GC.AllocateArray<byte>(2 * FrameSize, pinned: true);
    private readonly ID3D11Texture2D _decoded;

    public VideoRendererTests()
    {
        _renderer = new VideoRenderer(_context, 1280, 720);
        // The decoder's two-slice NV12 texture array, each slice its own noise.
        new Random(7).NextBytes(_slices);
        nint data = Marshal.UnsafeAddrOfPinnedArrayElement(_slices, 0);
        // Both subresources use row pitch W, since NV12 chroma rows are as many bytes wide as luma
        // rows.
        _decoded = _context.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = W, Height = H, MipLevels = 1, ArraySize = 2,
            Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
        }, [new SubresourceData(data, W), new SubresourceData(data + FrameSize, W)]);
    }

    /// <summary>
    /// The renderer goes first and the context last, because the renderer and the texture were both
    /// made from the context's device.
    /// </summary>
    public void Dispose()
    {
        _renderer.Dispose();
        _decoded.Dispose();
        _context.Dispose();
    }

    /// <summary>
    /// The defaults match the renderer's starting view; after Resize, pass the new size so the rect
    /// matches the renderer's.
    /// </summary>
    private ViewportTransform Transform(int viewW = 1280, int viewH = 720) =>
        new(W, H, viewW, viewH, _renderer.ZoomScale, _renderer.PanOffsetX, _renderer.PanOffsetY);

    // As the UI takes the swapchain: IDXGISwapChain2 from SwapChainNativePointer.
    private IDXGISwapChain2 SwapChain()
    {
        // QueryInterface adds a COM reference, so the returned wrapper owns one reference and each
        // caller disposes it.
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(_renderer.SwapChainNativePointer, typeof(IDXGISwapChain2).GUID, out nint pointer));
        return new IDXGISwapChain2(pointer);
    }

    private void AssertCaptured(int slice)
    {
        var frame = _renderer.CaptureFrame()!;
        // The strides equal W, so the capture drops the texture's wider row pitch, and each plane
        // compares byte for byte with the source slice.
        Assert.Equal((W, H, W, W), (frame.Width, frame.Height, frame.YStride, frame.CbCrStride));
        Assert.Equal(_slices.AsSpan(slice * FrameSize, W * H).ToArray(), frame.Y);
        Assert.Equal(_slices.AsSpan(slice * FrameSize + W * H, W * H / 2).ToArray(), frame.CbCr);
    }

    [Fact]
    public void RendersTheDecodedSliceAndCapturesItExactly()
    {
        // Before any Render there is nothing to capture.
        Assert.Null(_renderer.CaptureFrame());
        _renderer.Render(_decoded, 1, W, H);
        AssertCaptured(1);
    }

    [Fact]
    public void FrozenRendererKeepsTheLastFrame()
    {
        _renderer.Render(_decoded, 1, W, H);
        _renderer.Frozen = true;
        // While frozen, this slice-0 frame is dropped and capture still yields slice 1.
        _renderer.Render(_decoded, 0, W, H);
        AssertCaptured(1);
    }

    [Fact]
    public void ZoomAtKeepsTheFramePointUnderThePointer()
    {
        _renderer.Render(_decoded, 1, W, H);
        // The frame point under the pointer must match before and after the zoom, to 3 decimals.
        var before = Transform().ViewToFrame(320, 180);
        _renderer.ZoomAt(320, 180, 2);
        var after = Transform().ViewToFrame(320, 180);
        Assert.Equal(2f, _renderer.ZoomScale);
        Assert.Equal(before.x, after.x, 3);
        Assert.Equal(before.y, after.y, 3);
    }

    [Fact]
    public void ZoomStaysWithinOneAndMaxZoom()
    {
        // Without a frame there is no frame size to fit, and zoom and pan stay at their defaults.
        _renderer.ZoomAt(320, 180, 2);      // No frame yet: nothing changes.
        Assert.Equal((1f, 0f, 0f), (_renderer.ZoomScale, _renderer.PanOffsetX, _renderer.PanOffsetY));

        _renderer.Render(_decoded, 1, W, H);
        // An oversized request is clamped to MaxZoom.
        _renderer.ZoomAt(320, 180, 100);
        Assert.Equal(VideoRenderer.MaxZoom, _renderer.ZoomScale);

        _renderer.ZoomAt(320, 180, 0.1);    // Down to 1 or below: reset.
        Assert.Equal((1f, 0f, 0f), (_renderer.ZoomScale, _renderer.PanOffsetX, _renderer.PanOffsetY));
    }

    [Fact]
    public void PanStopsWhereTheZoomedVideoMeetsTheViewEdges()
    {
        _renderer.Render(_decoded, 1, W, H);
        _renderer.PanBy(50, 50);            // Zoom 1: nothing to pan.
        Assert.Equal((0f, 0f), (_renderer.PanOffsetX, _renderer.PanOffsetY));

        // Fit is min(1280/100, 720/60) = 12, so the video is 100*12*1.05 = 1260 px wide, under
        // 1280, and horizontal pan is held at 0. It is 756 px tall, over 720, so it can pan
        // vertically.
        _renderer.ZoomAt(320, 180, 1.05);   // Still narrower than the view: stays centred across.
        _renderer.PanBy(500, 0);
        Assert.Equal(0f, _renderer.PanOffsetX);

        _renderer.ZoomAt(640, 360, 2);
        // A large pan stops with the video's left and top edges at the view's 0.
        _renderer.PanBy(5000, 5000);
        var (x, y, w, h) = Transform().VideoRect();
        Assert.Equal(0, x, 3);
        Assert.Equal(0, y, 3);

        // Panning the other way stops with the right and bottom edges on 1280 and 720.
        _renderer.PanBy(-10000, -10000);
        (x, y, w, h) = Transform().VideoRect();
        Assert.Equal(1280, x + w, 3);
        Assert.Equal(720, y + h, 3);
    }

    [Fact]
    public void ResizeAfterAFrameResizesTheSwapchainAndZoomKeepsThePoint()
    {
        _renderer.Render(_decoded, 1, W, H);
        // With a frame already shown, Resize must also resize the swapchain's back buffer, checked
        // through buffer 0.
        _renderer.Resize(800, 600);
        using (var swapChain = SwapChain())
        using (var back = swapChain.GetBuffer<ID3D11Texture2D>(0))
            Assert.Equal((800u, 600u), (back.Description.Width, back.Description.Height));
        var before = Transform(800, 600).ViewToFrame(200, 150);
        _renderer.ZoomAt(200, 150, 3);
        var after = Transform(800, 600).ViewToFrame(200, 150);
        Assert.Equal(before.x, after.x, 3);
        Assert.Equal(before.y, after.y, 3);
    }

    [Fact]
    public void CompositionScaleSetsTheSwapchainMatrixToItsInverse()
    {
        using var swapChain = SwapChain();

        _renderer.SetCompositionScale(2);
        // Scale 2 gives a 0.5 matrix, so twice as many swapchain pixels fill the same composed
        // area.
        Assert.Equal(new Matrix3x2(0.5f, 0, 0, 0.5f, 0, 0), swapChain.MatrixTransform);
        _renderer.SetCompositionScale(0);   // 0 or below counts as 1.
        Assert.Equal(Matrix3x2.Identity, swapChain.MatrixTransform);
    }
}
