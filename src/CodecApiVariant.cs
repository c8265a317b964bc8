namespace AltRDP.Media;

/// <summary>
/// Field order and sizes must match the native VARIANT layout, because the struct is passed to
/// native code as that layout; vt is the type tag.
/// </summary>
internal struct CodecApiVariant
{
    public ushort vt;
    public ushort r1;
    public ushort r2;
    public ushort r3;
    public uint val;
    public uint pad;
    public nint pad2;     // The union is two pointers wide: VARIANT is 24 bytes in a 64-bit process.
}
