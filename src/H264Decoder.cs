/*
 * Wraps a Media Foundation H.264 decoder transform that turns encoded packets into NV12 frames
 * and, on request, into bitmaps. TryCreate sets low latency, an H.264 input type and an NV12
 * output type, then sends the begin-streaming and start-of-stream messages. Any failure other than
 * running out of memory disposes the transform and yields null. SelectOutputType records the
 * stride and padded height that TryDecode relies on to check and convert each frame, and
 * Renegotiate, handed to the output helper, reruns that selection.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace EndpointPilot;

internal sealed class H264Decoder : IDisposable
{
    private static readonly Guid DecoderClsid = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    private readonly IMFTransform _transform;
    /// <summary>
    /// Running sample timestamp in Media Foundation's 100-nanosecond units, advanced by one frame
    /// per input.
    /// </summary>
    private long _time;
    /// <summary>
    /// Layout of the decoded NV12 buffer, set only by SelectOutputType; both stay zero until an
    /// NV12 output type is chosen.
    /// </summary>
    private int _stride;
    private int _paddedHeight;

    private H264Decoder(IMFTransform transform) => _transform = transform;

    public static H264Decoder? TryCreate()
    {
        IMFTransform? transform = null;
        try
        {
            transform = MftHelper.Create(DecoderClsid);
            if (transform is null) return null;
            transform.Attributes.Set(H264Support.LowLatency, 1u);
            using (IMFMediaType type = MediaFactory.MFCreateMediaType())
            {
                type.Set(H264Support.MajorType, H264Support.MediaTypeVideo);
                type.Set(H264Support.SubType, H264Support.FormatH264);
                transform.SetInputType(0, type, 0);
            }
            var decoder = new H264Decoder(transform);
            // If no NV12 type is offered yet, the stride stays zero and TryDecode returns false
            // until a later renegotiation succeeds.
            decoder.SelectOutputType();
            transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
            transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
            return decoder;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            transform?.Dispose();
            return null;
        }
    }

    private bool SelectOutputType()
    {
        // Scans at most 32 offered types; the exception thrown past the end of the list ends the
        // search with false.
        for (int index = 0; index < 32; index++)
        {
            IMFMediaType type;
            try { type = _transform.GetOutputAvailableType(0, index); }
            catch (SharpGen.Runtime.SharpGenException) { return false; }
            using (type)
                if (type.GetGUID(H264Support.SubType) == H264Support.FormatNv12)
                {
                    _transform.SetOutputType(0, type, 0);
                    ulong size = type.GetUInt64(H264Support.FrameSize);
                    // FrameSize packs width in the high 32 bits and height in the low 32, so
                    // 1920x1088 arrives as (1920 << 32) | 1088; this height may exceed the visible
                    // one.
                    int width = (int)(size >> 32);
                    _paddedHeight = (int)(size & 0xFFFFFFFF);
                    // Falls back to the width when the stride attribute is missing or reads as
                    // non-positive after the cast to int.
                    _stride = type.GetUInt32(H264Support.DefaultStride, out uint raw).Success
                        && (int)raw > 0 ? (int)raw : width;
                    return true;
                }
        }
        return false;
    }

    private bool Renegotiate() => SelectOutputType();

    public Bitmap? Decode(ReadOnlySpan<byte> data, Size size) =>
        TryDecode(data, size, true, out Bitmap? bitmap) ? bitmap : null;

    public bool TryDecode(ReadOnlySpan<byte> data, Size size, bool render, out Bitmap? bitmap)
    {
        bitmap = null;
        // 166,667 units of 100 ns is about 16.7 ms per frame.
        const long OneFrame = 166_667;
        using (IMFSample sample = MftHelper.CreateSample(data, _time, OneFrame))
            _transform.ProcessInput(0, sample, 0);
        _time += OneFrame;
        byte[]? nv12 = MftHelper.TakeOutput(_transform, Renegotiate, 4194304);
        // Rejects the frame when nothing was decoded or the requested visible size exceeds the
        // decoded layout, which would make the conversion read past its rows.
        if (nv12 is null || _stride <= 0 || _paddedHeight < size.Height
            || _stride < size.Width) return false;
        if (render) bitmap = VideoColor.Nv12ToBitmap(nv12, _stride, _paddedHeight, size);
        return true;
    }

    public void Dispose()
    {
        try { _transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        _transform.Dispose();
    }
}
