namespace AltRDP.Media;

internal struct CodecApiVariant
{
    public ushort vt;
    public ushort r1;
    public ushort r2;
    public ushort r3;
    public uint val;
    public uint pad;
}
