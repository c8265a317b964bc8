// The client's part: a raw NV12 frame handed to the renderer as a hardware decoder would, then zoom, pan,
// cursor, freeze and capture. Usage: IN.nv12 WIDTH HEIGHT OUT.nv12
using System.Runtime.InteropServices;
using AltRDP.Media;
using Vortice.Direct3D11;
using Vortice.DXGI;

// Any other argument count prints the usage and exits with code 1.
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: IN.nv12 WIDTH HEIGHT OUT.nv12");
    return 1;
}
int w = int.Parse(args[1]), h = int.Parse(args[2]);
byte[] input = File.ReadAllBytes(args[0]);
// NV12 holds a full-size Y plane plus a half-height CbCr plane, so 1920x1080 needs 2073600 +
// 1036800 = 3110400 bytes.
int frameSize = w * h * 3 / 2;

using var context = new D3D11Context();
var renderer = new VideoRenderer(context, 1280, 720);
// Before the first Render there is no frame, so this prints null.
Console.WriteLine($"capture before any frame: {renderer.CaptureFrame()?.ToString() ?? "null"}");

// The decoder's texture array: slice 0 black-ish zeros, slice 1 the frame.
byte[] slices = GC.AllocateArray<byte>(2 * frameSize, pinned: true);
// Slice 1 gets the input. Slice 0 keeps the zeros from the fresh allocation. Input shorter than
// frameSize throws here.
input.AsSpan(0, frameSize).CopyTo(slices.AsSpan(frameSize));
// The array is pinned, so this address stays valid while the texture copies from it.
nint data = Marshal.UnsafeAddrOfPinnedArrayElement(slices, 0);
// Both slices use row pitch w, as NV12 chroma rows are w bytes wide too.
using var decoded = context.Device.CreateTexture2D(new Texture2DDescription
{
    Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 2,
    Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
    Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
}, [new SubresourceData(data, (uint)w), new SubresourceData(data + frameSize, (uint)w)]);

renderer.Render(decoded, 1, w, h);
Console.WriteLine($"rendered slice 1: {w}x{h} into a 1280x720 view");
renderer.SetCursor(w / 2.0, h / 2.0);
renderer.RedrawLast();
Console.WriteLine($"cursor at frame ({w / 2.0}, {h / 2.0}), redrawn");
renderer.ZoomAt(320, 180, 2);
Console.WriteLine($"zoom x2 at (320, 180): zoom {renderer.ZoomScale}, pan ({renderer.PanOffsetX}, {renderer.PanOffsetY})");
renderer.PanBy(2000, 2000);
Console.WriteLine($"pan by (2000, 2000): zoom {renderer.ZoomScale}, pan ({renderer.PanOffsetX}, {renderer.PanOffsetY})");
renderer.ResetZoom();
Console.WriteLine($"reset: zoom {renderer.ZoomScale}, pan ({renderer.PanOffsetX}, {renderer.PanOffsetY})");
// While frozen, the slice-0 render below is dropped, so the capture still holds the input frame.
renderer.Frozen = true;
renderer.Render(decoded, 0, w, h);
Console.WriteLine("frozen, slice 0 rendered");

var frame = renderer.CaptureFrame()!;
// Writes Y and then CbCr back to back, the same layout as the input when the capture's strides
// equal the width.
File.WriteAllBytes(args[3], [.. frame.Y, .. frame.CbCr]);
Console.WriteLine($"captured {frame.Width}x{frame.Height}: {frame.Y.Length + frame.CbCr.Length} bytes to {args[3]}");
renderer.Resize(800, 600);
renderer.SetCompositionScale(2);
Console.WriteLine("resized to 800x600, composition scale 2");
renderer.Dispose();
Console.WriteLine("disposed");
return 0;
