/*
 * Displays decoded NV12 video in a DXGI composition swapchain through Direct3D 11, fitting the
 * frame to the view with zoom and pan and drawing a small arrow cursor on top. Render copies a
 * decoder texture subresource into an owned NV12 texture and draws it. RedrawLast, ZoomAt,
 * ResetZoom and PanBy redraw that same texture with new placement. Each draw builds a
 * ViewportTransform from frame size, view size, zoom and pan, writes its pixel rectangle as
 * clip-space corners into a constant buffer, and draws a four-vertex strip. _ctxLock serializes
 * the immediate-context work of drawing, Resize and CaptureFrame, which reads the current frame
 * back to the CPU.
 */
using System.Runtime.InteropServices;
using AltRDP.Core.Macro;
using AltRDP.Core.Viewport;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace AltRDP.Media;

/// <summary>
/// Swapchain-based renderer: NV12 video fitted to the view with zoom/pan, plus a cursor overlay in frame coordinates.
/// </summary>
public sealed class VideoRenderer : IDisposable
{
    // ConstantBuffer layout: NDC rect + UV rect.
    [StructLayout(LayoutKind.Sequential)]
    private struct QuadConstants
    {
        /// <summary>
        /// Field order and size must match the Quad cbuffer in the shader: two float4 values, 32
        /// bytes, which is a multiple of 16 as constant buffers require.
        /// </summary>
        public float NdcX0, NdcY0, NdcX1, NdcY1;
        public float UvX0, UvY0, UvX1, UvY1;
    }

    /// <summary>
    /// The device is borrowed from the D3D11Context passed in, and Dispose does not release it.
    /// </summary>
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    /// <summary>
    /// The swapchain and its render target view are replaced by Resize; every other GPU object
    /// except the NV12 set and the staging texture lives until Dispose.
    /// </summary>
    private IDXGISwapChain1 _swapChain;
    private ID3D11RenderTargetView _rtv;

    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _psVideo;
    private readonly ID3D11PixelShader _psCursor;
    private readonly ID3D11Buffer _constantBuffer;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11BlendState _alphaBlend;

    private readonly ID3D11Texture2D _cursorTexture;
    private readonly ID3D11ShaderResourceView _cursorSrv;

    /// <summary>
    /// Created lazily by EnsureNv12 and recreated when the decoded frame size changes; the two
    /// views read its luma and chroma planes.
    /// </summary>
    private ID3D11Texture2D _nv12;
    private ID3D11ShaderResourceView _srvLuma;
    private ID3D11ShaderResourceView _srvChroma;
    /// <summary>
    /// CPU-readable copy target for CaptureFrame, recreated only when the frame size changes.
    /// </summary>
    private ID3D11Texture2D _staging;

    /// <summary>
    /// Both stay 0 until the first Render, and ZoomAt, PanBy and CaptureFrame do nothing until
    /// then.
    /// </summary>
    private int _frameW, _frameH;     // NV12 texture (full coded frame)
    private int _viewW, _viewH;       // Swapchain view size
    private float _compScale;         // DPI compositionScale.
    private double? _cursorFrameX, _cursorFrameY; // Cursor in frame coords (null = hidden).

    public const float MaxZoom = 5f;
    // Zoom/pan
    public float ZoomScale { get; set; } = 1f;   // 1..MaxZoom
    public float PanOffsetX { get; set; }        // View px
    public float PanOffsetY { get; set; }        // View px

    // When set, Render skips incoming frames.
    public bool Frozen { get; set; }

    /// <summary>
    /// A composition swapchain shows nothing until a host attaches it to a visual; this exposes its
    /// native pointer for that.
    /// </summary>
    public nint SwapChainNativePointer => _swapChain.NativePointer;

    /// <summary>
    /// Guards the immediate context and the swapchain buffers so a draw cannot run while Resize
    /// swaps the back buffer.
    /// </summary>
    private readonly object _ctxLock = new object();

    public VideoRenderer(D3D11Context context, int viewWidth, int viewHeight, float compositionScale = 1f)
    {
        _device = context.Device;
        _context = context.ImmediateContext;
        // Clamping to at least 1 keeps the swapchain size valid and the divisions in RectToNdc
        // finite.
        _viewW = Math.Max(1, viewWidth);
        _viewH = Math.Max(1, viewHeight);
        // A scale of zero or less is treated as 1, so 1/_compScale in ApplyDpiTransform is always
        // defined.
        _compScale = compositionScale <= 0f ? 1f : compositionScale;

        CreateSwapChain(_viewW, _viewH);
        CreateBackBufferView();
        ApplyDpiTransform();

        // The vertex shader needs no vertex buffer: SV_VertexID 0..3 picks the rectangle corners,
        // and with a triangle strip these form two triangles covering NdcRect. The video shader
        // samples luma and chroma at the same UV because the chroma view is half size in
        // normalized coordinates. It recentres chroma around zero before the matrix. LumaTex and
        // CursorTex share t0, so whichever draw is current binds its own texture there.
        const string shaderSource =
            "cbuffer Quad : register(b0)\n" +
            "{\n" +
            "    float4 NdcRect;  // (x0, y0_top, x1, y1_bottom) in clip space\n" +
            "    float4 UvRect;   // (u0, v0, u1, v1)\n" +
            "};\n" +
            "\n" +
            "struct VSOut { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };\n" +
            "\n" +
            "VSOut VSQuad(uint id : SV_VertexID)\n" +
            "{\n" +
            "    float2 c = float2(id & 1, (id >> 1) & 1); // (0,0)(1,0)(0,1)(1,1)\n" +
            "    VSOut o;\n" +
            "    o.pos = float4(lerp(NdcRect.x, NdcRect.z, c.x),\n" +
            "                   lerp(NdcRect.y, NdcRect.w, c.y), 0, 1);\n" +
            "    o.uv  = float2(lerp(UvRect.x, UvRect.z, c.x),\n" +
            "                   lerp(UvRect.y, UvRect.w, c.y));\n" +
            "    return o;\n" +
            "}\n" +
            "\n" +
            "Texture2D<float>  LumaTex   : register(t0);\n" +
            "Texture2D<float2> ChromaTex : register(t1);\n" +
            "SamplerState      Samp      : register(s0);\n" +
            "\n" +
            "// BT.709 video-range (limited) YUV -> RGB.\n" +
            "float4 PSVideo(VSOut i) : SV_TARGET\n" +
            "{\n" +
            "    float  y  = LumaTex.Sample(Samp, i.uv);\n" +
            "    float2 uv = ChromaTex.Sample(Samp, i.uv) - 0.5;\n" +
            "    float  c  = y - 0.0625;\n" +
            "    float  r  = 1.164 * c + 1.793 * uv.y;\n" +
            "    float  g  = 1.164 * c - 0.213 * uv.x - 0.533 * uv.y;\n" +
            "    float  b  = 1.164 * c + 2.112 * uv.x;\n" +
            "    return float4(saturate(float3(r, g, b)), 1.0);\n" +
            "}\n" +
            "\n" +
            "Texture2D<float4> CursorTex : register(t0);\n" +
            "float4 PSCursor(VSOut i) : SV_TARGET\n" +
            "{\n" +
            "    return CursorTex.Sample(Samp, i.uv);\n" +
            "}";

        // All three entry points compile from one source string at construction; a compile failure
        // throws here and no renderer is created.
        _vs = _device.CreateVertexShader(Compiler.Compile(shaderSource, "VSQuad", "shaders.hlsl", "vs_5_0").Span);
        _psVideo = _device.CreatePixelShader(Compiler.Compile(shaderSource, "PSVideo", "shaders.hlsl", "ps_5_0").Span);
        _psCursor = _device.CreatePixelShader(Compiler.Compile(shaderSource, "PSCursor", "shaders.hlsl", "ps_5_0").Span);

        // Dynamic with CPU write access, so UpdateConstants can refill it with WriteDiscard before
        // each of the two draws in a frame.
        _constantBuffer = _device.CreateBuffer(
            (uint)Marshal.SizeOf<QuadConstants>(),
            BindFlags.ConstantBuffer,
            ResourceUsage.Dynamic,
            CpuAccessFlags.Write);

        // Linear filtering smooths scaled video and the scaled cursor; clamping stops edge texels
        // sampling from the opposite side.
        _sampler = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp,
            MaxLOD = float.MaxValue,
        });

        _alphaBlend = CreateAlphaBlendState();
        (_cursorTexture, _cursorSrv) = CreateCursorTexture();
    }

    // ---------- Swapchain ----------

    private void CreateSwapChain(int width, int height)
    {
        // DXGI objects are walked from the device to its factory so the swapchain is made by the
        // factory that owns the adapter; the using declarations release each interface after use.
        using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
        using var dxgiAdapter = dxgiDevice.GetAdapter();
        using var dxgiFactory = dxgiAdapter.GetParent<IDXGIFactory2>();

        // Flip-model swapchains need at least two buffers, and composition swapchains need a flip
        // swap effect and stretch scaling. The format matches the one passed to ResizeBuffers
        // later.
        var desc = new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            Stereo = false,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipSequential,
            AlphaMode = AlphaMode.Premultiplied,
        };

        // Composition swapchain (CreateSwapChainForComposition).
        _swapChain = dxgiFactory.CreateSwapChainForComposition(_device, desc);
        // Limiting queued frames to one keeps shown video close to the newest decoded frame; if
        // the device lacks IDXGIDevice1 the step is skipped.
        using var dxgiDev1 = _device.QueryInterfaceOrNull<IDXGIDevice1>();
        dxgiDev1?.SetMaximumFrameLatency(1);
    }

    /// <summary>MatrixTransform is DIPs, so to map view pixels back to logical pixels (DIPs) with 1/compositionScale.</summary>
    private void ApplyDpiTransform()
    {
        // Without IDXGISwapChain2 no transform is applied and the buffer is shown at its pixel
        // size.
        using var sc2 = _swapChain.QueryInterfaceOrNull<IDXGISwapChain2>();
        if (sc2 is null) return;
        // Example: at scale 1.5 the factor is about 0.667, so a 1500-pixel-wide buffer occupies
        // 1000 DIPs.
        float inv = _compScale > 0f ? 1f / _compScale : 1f;
        sc2.MatrixTransform = new System.Numerics.Matrix3x2(inv, 0f, 0f, inv, 0f, 0f);
    }

    /// <summary>
    /// Changing the scale only updates the swapchain transform. It neither resizes buffers nor
    /// redraws.
    /// </summary>
    public void SetCompositionScale(float scale)
    {
        scale = scale <= 0f ? 1f : scale;
        // Near-equal values are ignored, which avoids resetting the transform on repeated
        // identical notifications.
        if (Math.Abs(scale - _compScale) < 1e-6f) return;
        _compScale = scale;
        ApplyDpiTransform();
    }

    private void CreateBackBufferView()
    {
        // Buffer 0 is the current back buffer; the texture reference is released after the view is
        // made, and the view keeps it alive.
        using var back = _swapChain.GetBuffer<ID3D11Texture2D>(0);
        _rtv = _device.CreateRenderTargetView(back);
    }

    /// <summary>
    /// Sizes are clamped to at least 1, and an unchanged size returns without touching the
    /// swapchain. No redraw happens here, so the new buffers show content after the next Render or
    /// RedrawLast.
    /// </summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == _viewW && height == _viewH) return;
        lock (_ctxLock)
        {
            _context.OMSetRenderTargets(0, [], null);   // The bound view holds the buffers; unbound, they resize.
            _rtv.Dispose();
            // Flags and format repeat the creation values so only the size changes.
            _swapChain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
            CreateBackBufferView();
            _viewW = width; _viewH = height;
        }
    }

    /// <summary>Cursor position in NV12 frame coords. Hidden with null.</summary>
    public void SetCursor(double? frameX, double? frameY)
    {
        // Writes are not locked and no redraw happens; the new position is used by the next Render
        // or RedrawLast, and both values must be non-null for the cursor to draw.
        _cursorFrameX = frameX; _cursorFrameY = frameY;
    }

    /// <summary>Multiplies the current zoom by factor, keeping the point at (viewPx) fixed. Resets when it becomes ≤1.</summary>
    public void ZoomAt(double viewPxX, double viewPxY, double factor)
    {
        // Before the first frame there is no frame size to map the pointer into, so the call is
        // ignored.
        if (_frameW == 0 || _frameH == 0) return;
        // Because of the clamp, newZ can only reach 1 or below when it equals 1, and then zoom and
        // pan reset together.
        float newZ = Math.Clamp(ZoomScale * (float)factor, 1f, MaxZoom);
        if (newZ <= 1f) { ResetZoom(); return; }

        // The fixed pan preserves the point under the cursor: view → frame(logical) → view(newZ).
        var t1 = new ViewportTransform(_frameW, _frameH, _viewW, _viewH, 1.0, 0, 0);
        var (_, _, fw, fh) = t1.VideoRect();
        var t0 = new ViewportTransform(_frameW, _frameH, _viewW, _viewH, ZoomScale, PanOffsetX, PanOffsetY);
        var (fx, fy) = t0.ViewToFrame(viewPxX, viewPxY);
        // Frame x at fx is placed within the centred, unpanned, newZ-scaled image. Example: viewW
        // 1000, fw 1000, frameW 1920, newZ 2, fx 960 gives -500 + 1000 = 500, so a pointer at 500
        // needs pan 0.
        double leftCurrent = (_viewW - fw * newZ) / 2 + fx / _frameW * fw * newZ;
        double topCurrent = (_viewH - fh * newZ) / 2 + fy / _frameH * fh * newZ;
        double panX = viewPxX - leftCurrent;
        double panY = viewPxY - topCurrent;
        ZoomScale = newZ;
        PanOffsetX = (float)panX; PanOffsetY = (float)panY;
        // Clamping can move the point under the pointer near the edges, where keeping it fixed
        // would expose empty view.
        ClampPan(fw, fh);
        RedrawLast();
    }

    /// <summary>Restore to original size/position.</summary>
    public void ResetZoom()
    {
        ZoomScale = 1f; PanOffsetX = 0; PanOffsetY = 0;
        RedrawLast();
    }

    /// <summary>Pans by a view px offset (at zoom>1). Pan is clamped to the drawable size.</summary>
    public void PanBy(double dxPx, double dyPx)
    {
        // Panning only applies when zoomed in and after a frame exists; at zoom 1 the offsets stay
        // 0.
        if (ZoomScale <= 1f || _frameW == 0) return;
        PanOffsetX += (float)dxPx; PanOffsetY += (float)dyPx;
        var t = new ViewportTransform(_frameW, _frameH, _viewW, _viewH, 1.0, 0, 0);
        var (_, _, fw, fh) = t.VideoRect();
        ClampPan(fw, fh);
        RedrawLast();
    }

    /// <summary>
    /// Pan is measured from the centred position. Along each axis where the zoomed image is larger
    /// than the view, pan is limited so neither image edge moves inside the view; otherwise that
    /// axis is re-centred to 0. Example: view 1000, fitted 800, zoom 2 gives zW 1600 and a range of
    /// -300 to 300.
    /// </summary>
    private void ClampPan(double fittedW, double fittedH)
    {
        double zW = fittedW * ZoomScale, zH = fittedH * ZoomScale;
        if (zW > _viewW)
        {
            // This reduces to (_viewW - zW)/2, the negative half of the overflow, so the range is
            // symmetric around 0.
            double min = _viewW - zW - (_viewW - zW) / 2;   // Limiting the right
            double max = -(_viewW - zW) / 2;                 // Limiting the left
            PanOffsetX = (float)Math.Clamp(PanOffsetX, min, max);
        }
        else PanOffsetX = 0;
        if (zH > _viewH)
        {
            double min = _viewH - zH - (_viewH - zH) / 2;
            double max = -(_viewH - zH) / 2;
            PanOffsetY = (float)Math.Clamp(PanOffsetY, min, max);
        }
        else PanOffsetY = 0;
    }

    // ---------- Rendering ----------

    /// <summary>Copies the decoded NV12 subresource into the video texture and draws it with the cursor.</summary>
    public void Render(ID3D11Texture2D decoded, int subresource, int frameW, int frameH)
    {
        // The check is made before the lock, and the incoming frame is not copied, so the last
        // copied frame stays in the texture for RedrawLast.
        if (Frozen) return;
        lock (_ctxLock)
        {
            EnsureNv12(frameW, frameH);
            // The decoder subresource is copied whole into mip 0 at the origin, so its size must
            // match frameW×frameH, which EnsureNv12 has just allocated.
            _context.CopySubresourceRegion(_nv12, 0, 0, 0, 0, decoded, (uint)subresource);
            DrawCurrentLocked();
        }
    }

    /// <summary>Redraws the last frame with the current cursor position/zoom/pan.</summary>
    public void RedrawLast()
    {
        // Before the first Render there are no views to sample, so nothing is drawn.
        if (_srvLuma == null) return;
        DrawCurrent();
    }

    private void DrawCurrent()
    {
        lock (_ctxLock) DrawCurrentLocked();
    }

    /// <summary>Captures the current NV12 frame (Y + interleaved UV) from the GPU for macro patch comparison. Returns null if not ready.</summary>
    public Nv12Frame? CaptureFrame()
    {
        lock (_ctxLock)
        {
            // Returns null before the first Render. The copy runs under the lock, so a concurrent
            // Render cannot overwrite _nv12 mid-copy.
            if (_nv12 == null || _frameW == 0 || _frameH == 0) return null;
            EnsureStaging(_frameW, _frameH);
            _context.CopyResource(_staging, _nv12);
            // Map with Read waits for the GPU copy to finish, so this call stalls until the frame
            // is available.
            var mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                int w = _frameW, h = _frameH;
                // Mapped rows may be padded past the width, so each row is copied separately into
                // a tightly packed array.
                int srcPitch = (int)mapped.RowPitch;
                var y = new byte[w * h];
                for (int r = 0; r < h; r++)
                    Marshal.Copy(IntPtr.Add(mapped.DataPointer, r * srcPitch), y, r * w, w);
                // The chroma plane has half the rows, each w bytes of interleaved U,V pairs.
                // Integer division drops the last row for odd heights. Example: 1920×1080 gives
                // 540 chroma rows of 1920 bytes.
                int chromaH = h / 2;
                var uv = new byte[w * chromaH];
                // The chroma plane is read from RowPitch × height bytes after the start of the
                // mapped data.
                var uvBase = IntPtr.Add(mapped.DataPointer, srcPitch * h);
                for (int r = 0; r < chromaH; r++)
                    Marshal.Copy(IntPtr.Add(uvBase, r * srcPitch), uv, r * w, w);
                return new Nv12Frame { Y = y, YStride = w, CbCr = uv, CbCrStride = w, Width = w, Height = h };
            }
            finally { _context.Unmap(_staging, 0); }
        }
    }

    private void EnsureStaging(int w, int h)
    {
        // The existing staging texture is kept when the size matches, so repeated captures of a
        // stable stream allocate once.
        if (_staging != null && _staging.Description.Width == w && _staging.Description.Height == h) return;
        _staging?.Dispose();
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None, CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    /// <summary>
    /// The full pipeline state is rebound on every draw, so the result does not depend on whatever
    /// else last used the immediate context. It must be called with _ctxLock held.
    /// </summary>
    private void DrawCurrentLocked()
    {
        _context.ClearRenderTargetView(_rtv, new Color4(0f, 0f, 0f, 1f));
        _context.OMSetRenderTargets(_rtv);
        // The viewport covers the whole back buffer, so NDC from RectToNdc maps to view pixels.
        _context.RSSetViewport(0, 0, _viewW, _viewH);
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        _context.VSSetShader(_vs);
        _context.VSSetConstantBuffer(0, _constantBuffer);
        _context.PSSetSampler(0, _sampler);

        // Video quad: view px rect → NDC.
        _context.OMSetBlendState(null);
        var transform = new ViewportTransform(_frameW, _frameH, _viewW, _viewH, ZoomScale, PanOffsetX, PanOffsetY);
        var (vx, vy, vw, vh) = transform.VideoRect();
        // The full UV range samples the whole frame; zoom and pan come only from an NDC rectangle
        // that may extend past the view and be clipped.
        UpdateConstants(RectToNdc(vx, vy, vw, vh), (0f, 0f, 1f, 1f));
        _context.PSSetShader(_psVideo);
        _context.PSSetShaderResource(0, _srvLuma);
        _context.PSSetShaderResource(1, _srvChroma);
        _context.Draw(4, 0);

        // cursor.
        if (_cursorFrameX is { } cfx && _cursorFrameY is { } cfy)
            DrawCursor(transform, vw, _frameW, cfx, cfy);

        // Sync interval 1 waits for vertical blank, which limits presents to the display refresh
        // rate.
        _swapChain.Present(1, PresentFlags.None);
    }

    private void DrawCursor(ViewportTransform transform, double videoWidthPx, int frameW, double cursorFrameX, double cursorFrameY)
    {
        var (cvx, cvy) = transform.FrameToView(cursorFrameX, cursorFrameY);
        // Example: frameW 1920 shown 960 px wide gives scale 0.5, so the cursor would be 6×8.5 px.
        double scale = videoWidthPx / frameW;        // Cursor scales with the displayed video
        double cw = 12 * scale, ch = 17 * scale;
        // In that example up is about 2.59, giving roughly 15.5×22 px; the aspect ratio is kept
        // while enlarging.
        if (ch < 22) { double up = 22.0 / ch; cw *= up; ch *= up; }   // Minimum height
        // The bitmap's top-left corner is placed at the cursor's frame point, so that corner acts
        // as the hotspot.
        UpdateConstants(RectToNdc(cvx, cvy, cw, ch), (0f, 0f, 1f, 1f));
        _context.OMSetBlendState(_alphaBlend);       // Alpha-blended over the video
        _context.PSSetShader(_psCursor);
        _context.PSSetShaderResource(0, _cursorSrv);
        _context.Draw(4, 0);
        // Blending is turned off again, and DrawCurrentLocked sets it again before the next video
        // draw anyway.
        _context.OMSetBlendState(null);
    }

    private void EnsureNv12(int frameW, int frameH)
    {
        // Resources are kept while the size is unchanged. A new size frees the old views before
        // their texture, then recreates all three.
        if (_nv12 != null && frameW == _frameW && frameH == _frameH) return;
        _srvLuma?.Dispose();
        _srvChroma?.Dispose();
        _nv12?.Dispose();

        _nv12 = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)frameW,
            Height = (uint)frameH,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
        });

        // On an NV12 texture an R8 view reads the full-size luma plane and an R8G8 view reads the
        // half-size chroma plane, matching the shader's Texture2D<float> and Texture2D<float2>.
        _srvLuma = _device.CreateShaderResourceView(_nv12, new ShaderResourceViewDescription
        {
            Format = Format.R8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 },
        });

        _srvChroma = _device.CreateShaderResourceView(_nv12, new ShaderResourceViewDescription
        {
            Format = Format.R8G8_UNorm,
            ViewDimension = ShaderResourceViewDimension.Texture2D,
            Texture2D = new Texture2DShaderResourceView { MipLevels = 1 },
        });

        // The size is recorded only after creation succeeds, so a failure leaves _nv12 not
        // matching _frameW and _frameH.
        _frameW = frameW; _frameH = frameH;
    }

    /// <summary>View px rect (top increases downward) → NDC (+1 at the top).</summary>
    private (float x0, float y0, float x1, float y1) RectToNdc(double left, double top, double width, double height)
    {
        // Example: view width 1000, left 250, width 500 gives x0 -0.5 and x1 0.5. A top of 0 gives
        // y0 1, because NDC y grows upward while view y grows downward.
        float x0 = (float)(left / _viewW * 2.0 - 1.0);
        float x1 = (float)((left + width) / _viewW * 2.0 - 1.0);
        float y0 = (float)(1.0 - top / _viewH * 2.0);
        float y1 = (float)(1.0 - (top + height) / _viewH * 2.0);
        return (x0, y0, x1, y1);
    }

    private unsafe void UpdateConstants((float x0, float y0, float x1, float y1) ndc, (float u0, float v0, float u1, float v1) uv)
    {
        var constants = new QuadConstants
        {
            NdcX0 = ndc.x0,
            NdcY0 = ndc.y0,
            NdcX1 = ndc.x1,
            NdcY1 = ndc.y1,
            UvX0 = uv.u0,
            UvY0 = uv.v0,
            UvX1 = uv.u1,
            UvY1 = uv.v1,
        };
        // WriteDiscard hands out fresh memory, so the video draw already queued keeps its
        // constants when the cursor draw overwrites them.
        var mapped = _context.Map(_constantBuffer, 0, MapMode.WriteDiscard);
        Buffer.MemoryCopy(&constants, (void*)mapped.DataPointer, Marshal.SizeOf<QuadConstants>(), Marshal.SizeOf<QuadConstants>());
        _context.Unmap(_constantBuffer, 0);
    }

    private ID3D11BlendState CreateAlphaBlendState()
    {
        var desc = new BlendDescription();
        // This is straight-alpha "over" blending: colour is weighted by the source alpha, and
        // destination alpha accumulates. The cursor texels are either fully opaque or fully
        // transparent.
        desc.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.SourceAlpha,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        return _device.CreateBlendState(desc);
    }

    private unsafe (ID3D11Texture2D texture, ID3D11ShaderResourceView srv) CreateCursorTexture()
    {
        const int width = 12, height = 17;
        // New byte arrays are zeroed, so bitmap values other than 1 and 2 stay transparent black.
        var data = new byte[width * height * 4];
        for (int r = 0; r < height; r++)
        {
            for (int c = 0; c < width; c++)
            {
                int offset = (r * width + c) * 4;
                // The bitmap is indexed by row then column and must have at least 17 rows of 12
                // entries, or this throws.
                byte pixel = Shaders.CursorBitmap[r][c];
                if (pixel == 1)          // White fill
                {
                    data[offset + 0] = 255; data[offset + 1] = 255; data[offset + 2] = 255; data[offset + 3] = 255;
                }
                else if (pixel == 2)    // Black outline
                {
                    data[offset + 0] = 0; data[offset + 1] = 0; data[offset + 2] = 0; data[offset + 3] = 255;
                }
            }
        }
        // Pinning keeps the array at a fixed address while CreateTexture2D reads the initial data.
        // An immutable texture takes its contents only at creation, with a row pitch of width × 4
        // bytes.
        fixed (byte* ptr = data)
        {
            var initData = new SubresourceData((nint)ptr, width * 4, 0);
            var texture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            }, [initData]);
            var srv = _device.CreateShaderResourceView(texture);
            return (texture, srv);
        }
    }



    /// <summary>
    /// Views are released before the textures they reference. Dispose takes no lock, so it must not
    /// run alongside a draw or capture.
    /// </summary>
    public void Dispose()
    {
        _srvLuma?.Dispose();
        _srvChroma?.Dispose();
        _nv12?.Dispose();
        _staging?.Dispose();
        _cursorSrv.Dispose();
        _cursorTexture.Dispose();
        _alphaBlend.Dispose();
        _sampler.Dispose();
        _constantBuffer.Dispose();
        _psCursor.Dispose();
        _psVideo.Dispose();
        _vs.Dispose();
        _rtv.Dispose();
        _swapChain.Dispose();
    }
}
