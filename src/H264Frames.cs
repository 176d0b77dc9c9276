/*
 * Wraps Media Foundation, through Vortice, for H.264 work. H264Support starts Media Foundation
 * once per process, evens out frame sizes, finds key frames in start-code-delimited byte streams
 * and caches whether a decoder can be created. MftHelper creates transforms through COM, reaching
 * Media Foundation only after EnsureStarted. It moves bytes into and out of media samples and
 * drains output with TakeOutput, which calls back for renegotiation when the stream format
 * changes. H264Support also holds the attribute and format GUIDs.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace EndpointPilot;

internal static class H264Support
{
    /// <summary>
    /// A single lock guards both the startup flag and the cached decoder probe.
    /// </summary>
    private static readonly object Gate = new object();
    private static bool _started;
    private static bool? _decoderAvailable;

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (!_started)
            {
                // CheckError throws on failure before _started is set, so a later call tries
                // startup again.
                MediaFactory.MFStartup(true).CheckError();
                _started = true;
            }
        }
    }

    /// <summary>
    /// Clearing the low bit rounds each side down to an even number with a minimum of 2, for
    /// example 1365x767 becomes 1364x766 and 1x1 becomes 2x2.
    /// </summary>
    public static Size AlignSize(Size size)
        => new Size(Math.Max(2, size.Width & ~1), Math.Max(2, size.Height & ~1));

    /// <summary>
    /// Scans for 00 00 01 start codes, which also catches four-byte codes, and reads the NAL type
    /// from the low five bits of the next byte. Type 5 means a key frame and type 1 means not one.
    /// Other types, such as parameter sets, are skipped, and data with no slice found yields false.
    /// </summary>
    public static bool IsKeyFrame(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                int nalType = data[i + 3] & 0x1f;
                if (nalType == 5)
                    return true;
                if (nalType == 1)
                    return false;
                // Together with the loop's i++, this moves i onto the header byte just read, so
                // scanning carries on after it.
                i += 2;
            }
        }
        return false;
    }

    public static bool IsDecoderAvailable()
    {
        lock (Gate)
        {
            if (_decoderAvailable == null)
            {
                // The probe decoder is disposed as soon as it is created; only whether creation
                // succeeded is cached, and a null from TryCreate is fine inside using.
                using (H264Decoder decoder = H264Decoder.TryCreate())
                    _decoderAvailable = decoder != null;
            }
            return _decoderAvailable.Value;
        }
    }

    /// <summary>
    /// Example: Pack(1920, 1080) puts 1920 in the upper 32 bits and 1080 in the lower; the uint
    /// casts stop a negative low value from sign-extending into the high half.
    /// </summary>
    internal static ulong Pack(int high, int low)
        => unchecked(((ulong)(uint)high << 32) | (uint)low);

    internal static readonly Guid MediaTypeVideo = new Guid("73646976-0000-0010-8000-00AA00389B71");
    internal static readonly Guid FormatH264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
    internal static readonly Guid FormatNv12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    internal static readonly Guid SubType = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    internal static readonly Guid AverageBitrate = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    internal static readonly Guid FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
    internal static readonly Guid FrameRate = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    internal static readonly Guid PixelAspectRatio = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    internal static readonly Guid InterlaceMode = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    internal static readonly Guid Mpeg2Profile = new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036");
    internal static readonly Guid DefaultStride = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    internal static readonly Guid LowLatency = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

internal static class MftHelper
{
    /// <summary>
    /// The two result codes are compared with ProcessOutput results in TakeOutput, and the flag
    /// mask is tested against the output stream info flags.
    /// </summary>
    private const int NeedMoreInputCode = unchecked((int)0xC00D6D72);
    private const int StreamChangeCode = unchecked((int)0xC00D6D61);
    private const int ProvidesSamples = 0x00000300;

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        in Guid clsid,
        IntPtr outer,
        uint context,
        in Guid iid,
        out IntPtr result);

    /// <summary>
    /// Returns null rather than throwing when the COM call gives a negative HRESULT or a null
    /// pointer.
    /// </summary>
    public static IMFTransform Create(Guid clsid)
    {
        H264Support.EnsureStarted();
        Guid iid = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d"); // IMFTransform
        IntPtr instance;
        return CoCreateInstance(in clsid, IntPtr.Zero, 1, in iid, out instance) >= 0
            && instance != IntPtr.Zero
            ? new IMFTransform(instance)
            : null;
    }

    /// <summary>
    /// QueryInterface hands back a raw pointer holding one reference, and the runtime wrapper takes
    /// its own, so the finally Release keeps the count balanced. The result is null when the
    /// interface or the cast is not available.
    /// </summary>
    public static ICodecApi GetCodecApi(IMFTransform transform)
    {
        Guid iid = new Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"); // ICodecAPI
        IntPtr result;
        if (Marshal.QueryInterface(transform.NativePointer, in iid, out result) < 0 || result == IntPtr.Zero)
            return null;

        try
        {
            return Marshal.GetObjectForIUnknown(result) as ICodecApi;
        }
        finally
        {
            Marshal.Release(result);
        }
    }

    public static void SetValue(ICodecApi api, Guid key, object value)
    {
        // A transform without a codec API simply has its settings skipped.
        if (api != null)
            api.SetValue(key, ref value);
    }

    public static IMFSample CreateSample(ReadOnlySpan<byte> data, long time, long duration)
    {
        IMFSample sample = MediaFactory.MFCreateSample();
        IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out IntPtr start, out int maximum, out int current);
        try { Marshal.Copy(data.ToArray(), 0, start, data.Length); }
        finally { buffer.Unlock(); }

        // Without setting CurrentLength the buffer would report no valid bytes, even after the
        // copy.
        buffer.CurrentLength = data.Length;
        sample.AddBuffer(buffer);
        // The sample keeps its own reference to the buffer, so only this wrapper is released.
        buffer.Dispose();
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        return sample;
    }

    public static byte[] ReadSample(IMFSample sample)
    {
        using (IMFMediaBuffer contiguous = sample.ConvertToContiguousBuffer())
        {
            // count is the buffer's current length, so only valid bytes are copied, not the whole
            // allocation.
            contiguous.Lock(out IntPtr start, out int maximum, out int count);
            try
            {
                byte[] data = new byte[count];
                Marshal.Copy(start, data, 0, count);
                return data;
            }
            finally { contiguous.Unlock(); }
        }
    }

    public static byte[] TakeOutput(IMFTransform transform, Func<bool> renegotiate, int minimumBufferSize)
    {
        // Each pass supplies a sample when the transform does not allocate its own, sized to at
        // least minimumBufferSize. Asking for more input returns null, and a stream change runs
        // renegotiate and tries again. Any other failure throws, and success returns a copy of the
        // output bytes. After four stream changes in a row the method gives up and returns null.
        for (int attempts = 0; attempts < 4; attempts++)
        {
            OutputStreamInfo info = transform.GetOutputStreamInfo(0);
            IMFSample providedSample = null;
            OutputDataBuffer output = new OutputDataBuffer { StreamID = 0 };
            if ((info.Flags & ProvidesSamples) == 0)
            {
                providedSample = MediaFactory.MFCreateSample();
                using (IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, minimumBufferSize)))
                {
                    providedSample.AddBuffer(buffer);
                    output.Sample = providedSample;
                }
            }

            try
            {
                Result result = transform.ProcessOutput(
                    ProcessOutputFlags.None,
                    1,
                    ref output,
                    out ProcessOutputStatus status);
                if (result.Code == NeedMoreInputCode)
                    return null;
                if (result.Code == StreamChangeCode)
                {
                    if (!renegotiate())
                        return null;
                    continue;
                }

                result.CheckError();
                return output.Sample == null ? null : ReadSample(output.Sample);
            }
            finally
            {
                // If the transform returned the caller's sample through another wrapper,
                // output.Sample and providedSample wrap the same pointer and both are disposed
                // below, so one extra reference is added first to keep the count balanced.
                if (providedSample != null && output.Sample != providedSample &&
                    output.Sample != null && output.Sample.NativePointer == providedSample.NativePointer)
                {
                    Marshal.AddRef(providedSample.NativePointer);
                }

                // When the transform kept the supplied wrapper, it is disposed once, through
                // providedSample.
                if (output.Sample != providedSample)
                    output.Sample?.Dispose();
                providedSample?.Dispose();
                output.Events?.Dispose();
            }
        }
        return null;
    }
}
