using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace AltRDP.Media;

/// <summary>
/// The Direct3D 11 device shared by the hardware decoder and the renderer.
/// </summary>
public sealed class D3D11Context : IDisposable
{
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext ImmediateContext { get; }

    public D3D11Context()
    {
        // BGRA for the composition swapchain, video support for hardware decoding.
        D3D11.D3D11CreateDevice(
            IntPtr.Zero,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
            out ID3D11Device device,
            out ID3D11DeviceContext immediateContext).CheckError();
        Device = device;
        ImmediateContext = immediateContext;
    }

    public void Dispose()
    {
        // The context is released before the device that created it.
        ImmediateContext.Dispose();
        Device.Dispose();
    }
}
