namespace AltRDP.Core.Macro;

/// <summary>
/// An NV12 frame read back from the GPU: Y plane, then interleaved CbCr at half height.
/// </summary>
public sealed class Nv12Frame
{
    public required byte[] Y { get; init; }
    /// <summary>
    /// Bytes per row; captures from the renderer come back packed, equal to Width.
    /// </summary>
    public int YStride { get; init; }
    public required byte[] CbCr { get; init; }
    public int CbCrStride { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
