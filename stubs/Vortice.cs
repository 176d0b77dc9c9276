// Stand-in: the Vortice 3.8.3 Media Foundation, Direct3D 11 and DXGI wrappers (Vortice.MediaFoundation,
// Vortice.Direct3D11, Vortice.DXGI, Vortice.DirectX), which ship no net48 library. Only the types and
// members the program calls, with their real names and shapes, on the real SharpGen.Runtime. They fail
// as on a machine without Media Foundation, Direct3D 11 or DXGI: MFStartup, CreateDXGIFactory1 and
// D3D11CreateDevice return failing results, so the program falls back to GDI capture and JPEG/PNG
// frames. Members past those entry points are never reached here and throw.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RawRect(int left, int top, int right, int bottom)
    {
        public int Left = left, Top = top, Right = right, Bottom = bottom;
    }

    internal static class Missing
    {
        /// <summary>DXGI_ERROR_UNSUPPORTED, as where the component is absent.</summary>
        public static readonly Result Unsupported = new(0x887A0004u);
        public static Exception Call => new SharpGenException(Unsupported, "Stand-in: component not present", null);
    }
}

namespace Vortice.MediaFoundation
{
    public static class MediaFactory
    {
        /// <summary>
        /// Always returns the failing result and ignores its argument, unlike Vortice, whose
        /// MFStartup calls Media Foundation's own MFStartup and succeeds wherever Media Foundation
        /// is installed.
        /// </summary>
        public static Result MFStartup(bool useLightVersion = false) => Missing.Unsupported;
        /// <summary>
        /// These factory methods throw SharpGenException here instead of creating Media Foundation
        /// objects, as Vortice's do.
        /// </summary>
        public static IMFSample MFCreateSample() => throw Missing.Call;
        public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Missing.Call;
        public static IMFMediaType MFCreateMediaType() => throw Missing.Call;
        /// <summary>
        /// Ignores every argument and reports no transforms, with a zero pointer, a zero count and
        /// a failing result; Vortice's MFTEnumEx asks Media Foundation for the transforms that
        /// match the given category and types.
        /// </summary>
        public static Result MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType,
            RegisterTypeInfo? outputType, out IntPtr activates, out uint activateCount)
        {
            activates = IntPtr.Zero;
            activateCount = 0;
            return Missing.Unsupported;
        }
    }

    public struct RegisterTypeInfo
    {
        public Guid GuidMajorType;
        public Guid GuidSubtype;
    }

    public enum TMessageType
    {
        MessageCommandDrain = 1,
        MessageNotifyBeginStreaming = 0x10000000,
        MessageNotifyEndStreaming = 0x10000001,
        MessageNotifyEndOfStream = 0x10000002,
        MessageNotifyStartOfStream = 0x10000003
    }

    public struct OutputStreamInfo
    {
        public int Flags;
        public int Size;
    }

    public struct OutputDataBuffer
    {
        public int StreamID;
        public IMFSample? Sample;
        public IMFCollection? Events;
    }

    public static class MediaTypeAttributeKeys
    {
        public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    }

    public class IMFCollection(IntPtr nativePtr) : ComObject(nativePtr);

    /// <summary>
    /// Every getter and Set throws here, where Vortice reads and writes the native attribute store
    /// behind the pointer.
    /// </summary>
    public class IMFAttributes(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public uint GetUInt32(Guid key) => throw Missing.Call;
        public Result GetUInt32(Guid key, out uint value) => throw Missing.Call;
        public ulong GetUInt64(Guid key) => throw Missing.Call;
        public Guid GetGUID(Guid key) => throw Missing.Call;
        public byte[] GetBlob(Guid key) => throw Missing.Call;
        public void Set<T>(Guid key, T value) => throw Missing.Call;
    }

    public class IMFMediaType(IntPtr nativePtr) : IMFAttributes(nativePtr);

    public class IMFMediaEvent(IntPtr nativePtr) : IMFAttributes(nativePtr)
    {
        public int EventType => throw Missing.Call;
    }

    public class IMFMediaEventGenerator(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public IMFMediaEvent GetEvent(int flags) => throw Missing.Call;
    }

    public class IMFActivate(IntPtr nativePtr) : IMFAttributes(nativePtr)
    {
        public Result ActivateObject<T>(Guid riid, out T? result) where T : ComObject => throw Missing.Call;
        public Result ShutdownObject() => throw Missing.Call;
    }

    public class IMFMediaBuffer(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public int CurrentLength { get => throw Missing.Call; set => throw Missing.Call; }
        public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw Missing.Call;
        public void Unlock() => throw Missing.Call;
    }

    public class IMFSample(IntPtr nativePtr) : IMFAttributes(nativePtr)
    {
        public long SampleTime { get => throw Missing.Call; set => throw Missing.Call; }
        public long SampleDuration { get => throw Missing.Call; set => throw Missing.Call; }
        public void AddBuffer(IMFMediaBuffer buffer) => throw Missing.Call;
        public IMFMediaBuffer ConvertToContiguousBuffer() => throw Missing.Call;
    }

    public class IMFTransform(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public IMFAttributes Attributes => throw Missing.Call;
        public void SetInputType(int inputStreamID, IMFMediaType? type, int flags) => throw Missing.Call;
        public void SetOutputType(int outputStreamID, IMFMediaType? type, int flags) => throw Missing.Call;
        public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw Missing.Call;
        public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw Missing.Call;
        public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw Missing.Call;
        public void ProcessMessage(TMessageType message, nuint param) => throw Missing.Call;
        public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw Missing.Call;
        public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) =>
            throw Missing.Call;
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown = 0 }
    /// <summary>
    /// Has no members here, unlike Vortice, which lists the Direct3D feature levels.
    /// </summary>
    public enum FeatureLevel { }
}

namespace Vortice.DXGI
{
    /// <summary>
    /// Only two DXGI formats are declared here, unlike Vortice's Format, which declares them all.
    /// </summary>
    public enum Format { B8G8R8A8_UNorm = 87, NV12 = 103 }

    public struct Rational(uint numerator, uint denominator)
    {
        public uint Numerator = numerator, Denominator = denominator;
    }

    public struct SampleDescription(uint count, uint quality)
    {
        public uint Count = count, Quality = quality;
    }

    public struct ModeDescription
    {
        public uint Width, Height;
        public Rational RefreshRate;
    }

    public struct OutputDescription
    {
        public RawRect DesktopCoordinates;
    }

    public struct OutduplDescription
    {
        public ModeDescription ModeDescription;
    }

    public struct OutduplFrameInfo
    {
        public long LastPresentTime;
        public uint TotalMetadataBufferSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OutduplMoveRect
    {
        public System.Drawing.Point SourcePoint;
        public RawRect DestinationRect;
    }

    public static class DXGI
    {
        /// <summary>
        /// Sets the factory to null and returns the failing result whatever T is, where Vortice
        /// calls DXGI's CreateDXGIFactory1 and returns a factory on success.
        /// </summary>
        public static Result CreateDXGIFactory1<T>(out T? factory) where T : IDXGIFactory1
        {
            factory = null;
            return Missing.Unsupported;
        }
    }

    public class IDXGIFactory1(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public Result EnumAdapters1(uint adapter, out IDXGIAdapter1 adapterOut) => throw Missing.Call;
    }

    public class IDXGIAdapter(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public Result EnumOutputs(uint output, out IDXGIOutput outputOut) => throw Missing.Call;
    }

    public class IDXGIAdapter1(IntPtr nativePtr) : IDXGIAdapter(nativePtr);

    public class IDXGIOutput(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public OutputDescription Description => throw Missing.Call;
    }

    public class IDXGIOutput1(IntPtr nativePtr) : IDXGIOutput(nativePtr)
    {
        public IDXGIOutputDuplication DuplicateOutput(IUnknown device) => throw Missing.Call;
    }

    public class IDXGIResource(IntPtr nativePtr) : ComObject(nativePtr);

    public class IDXGIOutputDuplication(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public OutduplDescription Description => throw Missing.Call;
        public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo,
            out IDXGIResource desktopResource) => throw Missing.Call;
        public Result GetFrameDirtyRects(uint dirtyRectsBufferSize, RawRect[] dirtyRectsBuffer,
            out uint dirtyRectsBufferSizeRequired) => throw Missing.Call;
        public Result GetFrameMoveRects(uint moveRectsBufferSize, OutduplMoveRect[] moveRectBuffer,
            out uint moveRectsBufferSizeRequired) => throw Missing.Call;
        public Result ReleaseFrame() => throw Missing.Call;
    }
}

namespace Vortice.Direct3D11
{
    using Vortice.Direct3D;
    using Vortice.DXGI;

    public static class D3D11
    {
        /// <summary>
        /// Ignores the adapter, driver type, flags and feature levels and gives a null device and
        /// context with a failing result, where Vortice calls Direct3D 11's D3D11CreateDevice; a
        /// caller that uses either out value without checking the result gets a
        /// NullReferenceException here.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = null!;
            immediateContext = null!;
            return Missing.Unsupported;
        }
    }

    [Flags] public enum DeviceCreationFlags { None = 0, VideoSupport = 0x800 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum BindFlags { None = 0, RenderTarget = 32 }
    [Flags] public enum CpuAccessFlags { Read = 0x20000 }
    public enum MapMode { Read = 1 }
    [Flags] public enum MapFlags { None = 0 }
    public enum VideoFrameFormat { Progressive = 0 }
    public enum VideoUsage { OptimalSpeed = 1 }
    [Flags] public enum VideoProcessorFormatSupport { Input = 1, Output = 2 }
    public enum VideoProcessorOutputViewDimension { Texture2D = 1 }
    public enum VideoProcessorInputViewDimension { Texture2D = 1 }

    /// <summary>
    /// Vortice's Texture2DDescription also carries MiscFlags, which this stub leaves out.
    /// </summary>
    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch;
    }

    public struct VideoProcessorContentDescription
    {
        public VideoFrameFormat InputFrameFormat;
        public Rational InputFrameRate;
        public uint InputWidth, InputHeight;
        public Rational OutputFrameRate;
        public uint OutputWidth, OutputHeight;
        public VideoUsage Usage;
    }

    public struct Texture2DVideoProcessorOutputView { public uint MipSlice; }
    public struct Texture2DVideoProcessorInputView { public uint MipSlice, ArraySlice; }

    public struct VideoProcessorOutputViewDescription
    {
        public VideoProcessorOutputViewDimension ViewDimension;
        public Texture2DVideoProcessorOutputView Texture2D;
    }

    public struct VideoProcessorInputViewDescription
    {
        public uint FourCC;
        public VideoProcessorInputViewDimension ViewDimension;
        public Texture2DVideoProcessorInputView Texture2D;
    }

    public struct VideoProcessorColorSpace
    {
        public uint Usage { get; set; }
        public uint RGB_Range { get; set; }
        public uint YCbCr_Matrix { get; set; }
        public uint YCbCr_xvYCC { get; set; }
        public uint Nominal_Range { get; set; }
    }

    public struct VideoProcessorStream
    {
        public RawBool Enable;
        public ID3D11VideoProcessorInputView InputSurface;
    }

    public class ID3D11DeviceChild(IntPtr nativePtr) : ComObject(nativePtr);
    public class ID3D11Resource(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr);

    public class ID3D11Texture2D(IntPtr nativePtr) : ID3D11Resource(nativePtr);

    public class ID3D11Device(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public ID3D11Texture2D CreateTexture2D(in Texture2DDescription description) => throw Missing.Call;
    }

    public class ID3D11DeviceContext(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr)
    {
        public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource) => throw Missing.Call;
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags) =>
            throw Missing.Call;
        public void Unmap(ID3D11Resource resource, uint subresource) => throw Missing.Call;
    }

    public class ID3D11VideoProcessor(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr);
    public class ID3D11VideoProcessorInputView(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr);
    public class ID3D11VideoProcessorOutputView(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr);

    public class ID3D11VideoProcessorEnumerator(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr)
    {
        public VideoProcessorFormatSupport CheckVideoProcessorFormat(Format format) => throw Missing.Call;
    }

    public class ID3D11VideoDevice(IntPtr nativePtr) : ComObject(nativePtr)
    {
        public ID3D11VideoProcessorEnumerator CreateVideoProcessorEnumerator(VideoProcessorContentDescription description) =>
            throw Missing.Call;
        public ID3D11VideoProcessor CreateVideoProcessor(ID3D11VideoProcessorEnumerator enumerator, uint rateConversionIndex) =>
            throw Missing.Call;
        public ID3D11VideoProcessorOutputView CreateVideoProcessorOutputView(ID3D11Resource resource,
            ID3D11VideoProcessorEnumerator enumerator, VideoProcessorOutputViewDescription description) => throw Missing.Call;
        public ID3D11VideoProcessorInputView CreateVideoProcessorInputView(ID3D11Resource resource,
            ID3D11VideoProcessorEnumerator enumerator, VideoProcessorInputViewDescription description) => throw Missing.Call;
    }

    public class ID3D11VideoContext(IntPtr nativePtr) : ID3D11DeviceChild(nativePtr)
    {
        public void VideoProcessorSetStreamColorSpace(ID3D11VideoProcessor processor, uint streamIndex,
            VideoProcessorColorSpace colorSpace) => throw Missing.Call;
        public void VideoProcessorSetOutputColorSpace(ID3D11VideoProcessor processor, VideoProcessorColorSpace colorSpace) =>
            throw Missing.Call;
        public void VideoProcessorSetStreamSourceRect(ID3D11VideoProcessor processor, uint streamIndex, RawBool enable,
            RawRect? rect) => throw Missing.Call;
        public void VideoProcessorSetStreamDestRect(ID3D11VideoProcessor processor, uint streamIndex, RawBool enable,
            RawRect? rect) => throw Missing.Call;
        public void VideoProcessorSetOutputTargetRect(ID3D11VideoProcessor processor, RawBool enable, RawRect? rect) =>
            throw Missing.Call;
        public void VideoProcessorSetStreamFrameFormat(ID3D11VideoProcessor processor, uint streamIndex,
            VideoFrameFormat frameFormat) => throw Missing.Call;
        public void VideoProcessorSetStreamAutoProcessingMode(ID3D11VideoProcessor processor, uint streamIndex,
            RawBool enable) => throw Missing.Call;
        public Result VideoProcessorBlt(ID3D11VideoProcessor processor, ID3D11VideoProcessorOutputView view,
            uint outputFrame, uint streamCount, VideoProcessorStream[] streams) => throw Missing.Call;
    }
}
