/*
 * Declares a managed COM interface for querying, reading and setting codec parameters keyed by
 * GUID on an existing COM object.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using AltRDP.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AltRDP.Media;

[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    /// <summary>
    /// Calls bind by vtable slot after the IUnknown methods, so these members must keep this order;
    /// reordering or removing one shifts every later slot.
    /// </summary>
    int IsSupported(ref Guid api);
    int IsModifiable(ref Guid api);
    int GetParameterRange(ref Guid api, out CodecApiVariant min, out CodecApiVariant max, out CodecApiVariant step);
    int GetParameterValues(ref Guid api, out IntPtr values, out int count);
    int GetDefaultValue(ref Guid api, out CodecApiVariant value);
    int GetValue(ref Guid api, out CodecApiVariant value);
    int SetValue(ref Guid api, ref CodecApiVariant value);
}
