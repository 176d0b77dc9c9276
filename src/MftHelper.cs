/*
 * Wraps the Media Foundation calls used to feed and drain a video transform. Create ensures Media
 * Foundation is started and instantiates a transform through COM, returning null on failure.
 * GetCodecApi and SetValue set codec properties when that interface exists. CreateSample and
 * ReadSample move bytes between managed arrays and samples, and TakeOutput drains one output
 * sample, supplying a buffer when the transform does not and calling back the caller when the
 * output stream changes.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace EndpointPilot;

/// <summary>Ferramentas comuns para as Media Foundation Transforms de vídeo.</summary>
internal static class MftHelper
{
    private const int NeedMoreInputCode = unchecked((int)0xC00D6D72);
    private const int StreamChangeCode = unchecked((int)0xC00D6D61);
    private const int ProvidesSamples = 0x300;

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint result);

    public static IMFTransform? Create(Guid clsid)
    {
        H264Support.EnsureStarted();
        var transformId = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d");
        // A negative HRESULT or a null pointer both give null rather than an exception, so callers
        // can test for availability.
        return CoCreateInstance(clsid, 0, 1u, transformId, out nint pointer) < 0 || pointer == 0
            ? null
            : new IMFTransform(pointer);
    }

    public static ICodecApi? GetCodecApi(IMFTransform transform)
    {
        var codecApiId = new Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
        // QueryInterface adds a reference; the finally releases it after the runtime wrapper has
        // taken its own, and a failed cast returns null.
        if (Marshal.QueryInterface(transform.NativePointer, in codecApiId, out nint pointer) < 0 || pointer == 0)
            return null;
        try { return Marshal.GetObjectForIUnknown(pointer) as ICodecApi; }
        finally { Marshal.Release(pointer); }
    }

    public static void SetValue(ICodecApi? api, Guid key, object value)
    {
        // A null api makes this a no-op, so a null result from GetCodecApi can be passed straight
        // in.
        if (api is not null)
            api.SetValue(in key, ref value);
    }

    public static IMFSample CreateSample(ReadOnlySpan<byte> data, long time, long duration)
    {
        IMFSample sample = MediaFactory.MFCreateSample();
        IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out nint destination, out _, out _);
        // The span is copied through a temporary array because Marshal.Copy takes arrays, not
        // spans.
        try { Marshal.Copy(data.ToArray(), 0, destination, data.Length); }
        finally { buffer.Unlock(); }
        // A new memory buffer reports no valid bytes, so the length is set after the copy.
        buffer.CurrentLength = data.Length;
        sample.AddBuffer(buffer);
        // After AddBuffer the sample holds its own reference, so the local wrapper can be
        // released.
        buffer.Dispose();
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        return sample;
    }

    public static byte[] ReadSample(IMFSample sample)
    {
        using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out nint source, out _, out int length);
        try
        {
            byte[] data = new byte[length];
            Marshal.Copy(source, data, 0, length);
            return data;
        }
        finally { buffer.Unlock(); }
    }

    public static byte[]? TakeOutput(IMFTransform transform, Func<bool> renegotiate, int minimumBufferSize)
    {
        // At most four attempts, so a transform that keeps reporting stream changes ends with null
        // instead of looping.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            OutputStreamInfo info = transform.GetOutputStreamInfo(0);
            IMFSample? temporary = null;
            var output = new OutputDataBuffer { StreamID = 0 };
            // When the transform does not allocate output samples, one is supplied with a buffer
            // of at least minimumBufferSize, larger if the stream info asks for more.
            if ((info.Flags & ProvidesSamples) == 0)
            {
                temporary = MediaFactory.MFCreateSample();
                using IMFMediaBuffer media = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, minimumBufferSize));
                temporary.AddBuffer(media);
                output.Sample = temporary;
            }
            try
            {
                var result = transform.ProcessOutput(0, 1, ref output, out _);
                // No output is ready yet; the caller must feed more input before draining again.
                if (result.Code == NeedMoreInputCode)
                    return null;
                if (result.Code == StreamChangeCode)
                {
                    // The caller's callback decides: false ends with null, true retries with
                    // freshly read stream info.
                    if (!renegotiate())
                        return null;
                    continue;
                }
                // Any other failure throws here, after the finally below has released the samples.
                result.CheckError();
                // The bytes are copied out, so the sample can be released in the finally.
                return output.Sample is null ? null : ReadSample(output.Sample);
            }
            finally
            {
                // Adds one reference when the transform handed back the supplied sample through
                // another wrapper, so the disposals below stay balanced; the same wrapper is
                // disposed once.
                if (temporary is not null && output.Sample is not null && !ReferenceEquals(output.Sample, temporary)
                    && output.Sample.NativePointer == temporary.NativePointer)
                    Marshal.AddRef(temporary.NativePointer);
                // The temporary is disposed separately below, so only a different returned wrapper
                // is disposed here.
                if (!ReferenceEquals(output.Sample, temporary))
                    output.Sample?.Dispose();
                temporary?.Dispose();
                output.Events?.Dispose();
            }
        }
        return null;
    }
}
