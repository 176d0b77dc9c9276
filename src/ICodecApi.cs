/*
 * Declares a COM interface, based only on IUnknown, for querying and setting codec parameters
 * identified by GUID. Every method keeps PreserveSig, so it returns the raw HRESULT and callers
 * must check it instead of catching exceptions. Method order must match the native vtable.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EndpointPilot;

[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApi
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsSupported(in Guid api);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsModifiable(in Guid api);
    /// <summary>
    /// Objects marked UnmanagedType.Struct are marshalled as VARIANTs, here and in the getters and
    /// SetValue below.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetParameterRange(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object min, [MarshalAs(UnmanagedType.Struct)] out object max, [MarshalAs(UnmanagedType.Struct)] out object step);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetParameterValues(in Guid api, out nint values, out uint count);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDefaultValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetValue(in Guid api, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
}
