/*
 * Produces H.264 from BGRA or NV12 frames through a Media Foundation encoder transform. TryCreate
 * first tries hardware encoders found with MFTEnumEx, unless the environment variable selects
 * software, and otherwise falls back to the software encoder class. Both paths share Configure,
 * which applies codec settings, sets the output type before the input type and starts streaming.
 * Each frame is written into the reusable _yuv buffer, either by Encode converting BGRA or by the
 * caller through Nv12Buffer, and then EncodeBuffer submits it. Synchronous transforms are drained
 * once per frame, while asynchronous hardware transforms are driven by counted need-input and
 * have-output events. Key frames lacking parameter sets get the sequence header prepended.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace EndpointPilot;

internal sealed class H264Encoder : IDisposable
{
    private const int EventTimeoutMilliseconds = 300;
    /// <summary>
    /// Event types counted by PumpEvents; the error event aborts encoding with an exception.
    /// </summary>
    private const int NeedInputEvent = 601;
    private const int HaveOutputEvent = 602;
    private const int ErrorEvent = 1;
    /// <summary>
    /// Result code from GetEvent when the queue is empty; it ends PumpEvents' loop instead of
    /// propagating.
    /// </summary>
    private const int NoEventsAvailableCode = unchecked((int)0xC00D3E80);
    private const uint EnumHardware = 0x00000004;
    private const uint EnumSortAndFilter = 0x00000040;
    private static readonly Guid EncoderClsid = new("6ca50344-051a-4ded-9779-a43305165e35");
    private static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid TransformIid = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    private static readonly Guid AsyncKey = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    private static readonly Guid AsyncUnlockKey = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    private static readonly Guid KeyFrameKey = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid BitrateKey = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid RateControlModeKey = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid GopSizeKey = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid BPictureCountKey = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid LowLatencyKey = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid QualityVsSpeedKey = new("98332df8-03cd-476b-89fa-3f9e442dec9f");

    private readonly IMFTransform _transform;
    private readonly ICodecApi _codecApi;
    /// <summary>
    /// Non-null only for hardware encoders; IsHardware depends on it and Dispose shuts it down.
    /// </summary>
    private readonly IMFActivate? _activate;
    /// <summary>
    /// Non-null only for asynchronous transforms, and its presence routes EncodeFrame to
    /// EncodeAsync.
    /// </summary>
    private readonly IMFMediaEventGenerator? _events;
    private readonly int _frameRate;
    /// <summary>
    /// A full Y plane plus a half-size interleaved chroma plane: 1280x720 gives 921,600 + 460,800 =
    /// 1,382,400 bytes.
    /// </summary>
    private readonly byte[] _yuv;
    private long _time;
    private int _bitrate;
    /// <summary>
    /// Counts of need-input and have-output events received but not yet consumed.
    /// </summary>
    private int _needInput;
    private int _haveOutput;
    /// <summary>
    /// Cached once; an empty array means the header could not be read, so the read is not retried.
    /// </summary>
    private byte[]? _sequenceHeader;
    /// <summary>
    /// Starts true so the first encoded frame is requested as a key frame.
    /// </summary>
    private bool _forceKeyFrame = true;

    private H264Encoder(IMFTransform transform, ICodecApi codecApi, Size size,
        int frameRate, int bitrate, IMFActivate? activate, IMFMediaEventGenerator? events)
    {
        _transform = transform;
        _codecApi = codecApi;
        _activate = activate;
        _events = events;
        Size = size;
        _frameRate = frameRate;
        _bitrate = bitrate;
        _yuv = new byte[size.Width * size.Height * 3 / 2];
    }

    public Size Size { get; }
    public bool IsHardware => _activate is not null;

    public static H264Encoder? TryCreate(Size size, int frameRate, int bitrate,
        bool allowHardware = true)
    {
        // Alignment happens before either path and before _yuv is allocated, so Size reports the
        // aligned size, which may differ from the request.
        size = H264Support.AlignSize(size);
        if (allowHardware)
        {
            H264Encoder? hardware = TryCreateHardware(size, frameRate, bitrate);
            if (hardware is not null) return hardware;
        }

        IMFTransform? transform = null;
        try
        {
            transform = MftHelper.Create(EncoderClsid);
            if (transform is null) return null;
            ICodecApi codecApi = Configure(transform, size, frameRate, bitrate);
            // No activate and no event generator, so this encoder takes the synchronous path and
            // IsHardware is false.
            return new H264Encoder(transform, codecApi, size, frameRate, bitrate, null, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            transform?.Dispose();
            return null;
        }
    }

    private static H264Encoder? TryCreateHardware(Size size, int frameRate, int bitrate)
    {
        // Setting ENDPOINTPILOT_ENCODER to software, in any letter case, skips hardware entirely.
        if (string.Equals(Environment.GetEnvironmentVariable("ENDPOINTPILOT_ENCODER"),
            "software", StringComparison.OrdinalIgnoreCase)) return null;

        nint pointer = nint.Zero;
        try
        {
            H264Support.EnsureStarted();
            var outputType = new RegisterTypeInfo
            {
                GuidMajorType = H264Support.MediaTypeVideo,
                GuidSubtype = H264Support.FormatH264
            };
            // Returns a COM-allocated array of activation pointers, which the finally block frees
            // whatever happens.
            MediaFactory.MFTEnumEx(VideoEncoderCategory, EnumHardware | EnumSortAndFilter,
                null, outputType, out pointer, out uint count);

            H264Encoder? encoder = null;
            for (int index = 0; index < count; index++)
            {
                var activate = new IMFActivate(Marshal.ReadIntPtr(
                    pointer, index * IntPtr.Size));
                // Only the first activation that succeeds is kept; every other activate, including
                // failed ones, is disposed, while the kept one now belongs to the encoder.
                if (encoder is null)
                    encoder = TryActivate(activate, size, frameRate, bitrate);
                if (encoder is null || !ReferenceEquals(encoder._activate, activate))
                    activate.Dispose();
            }
            return encoder;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure here returns null, so TryCreate falls back to the software encoder.
            return null;
        }
        finally
        {
            if (pointer != nint.Zero) Marshal.FreeCoTaskMem(pointer);
        }
    }

    private static H264Encoder? TryActivate(IMFActivate activate, Size size,
        int frameRate, int bitrate)
    {
        IMFTransform? transform = null;
        IMFMediaEventGenerator? events = null;
        try
        {
            activate.ActivateObject(TransformIid, out transform);
            if (transform is null) return null;
            bool asynchronous = false;
            // A missing attribute throws and leaves the transform treated as synchronous.
            try { asynchronous = transform.Attributes.GetUInt32(AsyncKey) != 0; }
            catch (SharpGen.Runtime.SharpGenException) { }
            if (asynchronous)
            {
                // Asynchronous transforms must be unlocked before use, and their event generator
                // is then needed to drive input and output.
                transform.Attributes.Set(AsyncUnlockKey, 1u);
                events = transform.QueryInterface<IMFMediaEventGenerator>();
            }
            ICodecApi codecApi = Configure(transform, size, frameRate, bitrate);
            return new H264Encoder(transform, codecApi, size, frameRate, bitrate,
                activate, events);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only objects made here are released; the activate stays with the enumeration loop,
            // which disposes it.
            events?.Dispose();
            transform?.Dispose();
            return null;
        }
    }

    private static ICodecApi Configure(IMFTransform transform, Size size,
        int frameRate, int bitrate)
    {
        ICodecApi codecApi = MftHelper.GetCodecApi(transform);
        // Codec settings are applied before any media type is set.
        MftHelper.SetValue(codecApi, RateControlModeKey, 0u);
        MftHelper.SetValue(codecApi, BitrateKey, (uint)bitrate);
        MftHelper.SetValue(codecApi, GopSizeKey, 600u);
        MftHelper.SetValue(codecApi, BPictureCountKey, 0u);
        MftHelper.SetValue(codecApi, LowLatencyKey, 1u);
        MftHelper.SetValue(codecApi, QualityVsSpeedKey, 25u);

        using (IMFMediaType output = MediaFactory.MFCreateMediaType())
        {
            Describe(output, H264Support.FormatH264, size, frameRate);
            output.Set(H264Support.AverageBitrate, (uint)bitrate);
            output.Set(H264Support.Mpeg2Profile, 77u);
            // The output type is set before the input type.
            transform.SetOutputType(0, output, 0);
        }
        using (IMFMediaType input = MediaFactory.MFCreateMediaType())
        {
            Describe(input, H264Support.FormatNv12, size, frameRate);
            transform.SetInputType(0, input, 0);
        }
        transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
        transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
        return codecApi;
    }

    private static void Describe(IMFMediaType type, Guid format, Size size, int frameRate)
    {
        type.Set(H264Support.MajorType, H264Support.MediaTypeVideo);
        type.Set(H264Support.SubType, format);
        type.Set(H264Support.FrameSize, H264Support.Pack(size.Width, size.Height));
        type.Set(H264Support.FrameRate, H264Support.Pack(frameRate, 1));
        type.Set(H264Support.PixelAspectRatio, H264Support.Pack(1, 1));
        type.Set(H264Support.InterlaceMode, 2u);
    }

    public void SetBitrate(int bitrate)
    {
        // Ignores changes of a quarter of the current rate or less: from 4,000,000, a request of
        // 4,800,000 (difference 800,000 ≤ 1,000,000) is ignored, while 5,100,000 is applied.
        if (Math.Abs(bitrate - _bitrate) > _bitrate / 4)
        {
            _bitrate = bitrate;
            MftHelper.SetValue(_codecApi, BitrateKey, (uint)bitrate);
        }
    }

    /// <summary>
    /// Consumed by the next EncodeFrame, which sends the key-frame request before that frame's
    /// input.
    /// </summary>
    public void RequestKeyFrame() => _forceKeyFrame = true;

    public byte[]? Encode(byte[] pixels, int stride)
    {
        // Overwrites _yuv, the same array exposed by Nv12Buffer.
        VideoColor.BgraToNv12(pixels, stride, _yuv, Size.Width, Size.Height);
        return EncodeBuffer();
    }

    /// <summary>Returns the reusable captured-frame NV12 buffer without copying it.</summary>
    public byte[] Nv12Buffer => _yuv;

    /// <summary>
    /// Encodes the current contents of <see cref="Nv12Buffer"/>.
    /// </summary>
    public byte[]? EncodeBuffer()
    {
        byte[]? data = EncodeFrame();
        // Null means the encoder emitted nothing for this frame.
        return data is null ? null : WithParameterSets(data);
    }

    private byte[] WithParameterSets(byte[] data)
    {
        // Only key frames without SPS and PPS are changed; everything else passes through as is.
        if (!H264Support.IsKeyFrame(data) || H264Support.HasParameterSets(data)) return data;
        // Read once and cached even when empty, so a failed read leaves later key frames
        // unchanged.
        _sequenceHeader ??= ReadSequenceHeader();
        if (_sequenceHeader.Length == 0) return data;

        byte[] result = new byte[_sequenceHeader.Length + data.Length];
        int offset = 0;
        _sequenceHeader.CopyTo(result.AsSpan(offset));
        offset += _sequenceHeader.Length;
        data.CopyTo(result.AsSpan(offset));
        return result;
    }

    private static byte[] Concat(byte[] first, byte[] second)
    {
        byte[] result = new byte[first.Length + second.Length];
        first.CopyTo(result.AsSpan(0));
        second.CopyTo(result.AsSpan(first.Length));
        return result;
    }

    private byte[] ReadSequenceHeader()
    {
        try
        {
            using IMFMediaType output = _transform.GetOutputCurrentType(0);
            // A failed read is turned into an empty array rather than an error.
            return output.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return [];
        }
    }

    private byte[]? EncodeFrame()
    {
        if (_forceKeyFrame)
        {
            _forceKeyFrame = false;
            MftHelper.SetValue(_codecApi, KeyFrameKey, 1u);
        }
        // Ten million 100-ns units per second divided by the frame rate: at 30 fps each frame
        // lasts 333,333 units.
        long duration = 10000000L / _frameRate;
        if (_events is not null) return EncodeAsync(duration);

        using (IMFSample sample = MftHelper.CreateSample(_yuv, _time, duration))
            _transform.ProcessInput(0, sample, 0);
        _time += duration;
        // Draining after every input makes the transform release all output for this frame, so
        // each call returns this frame's data rather than holding it back.
        _transform.ProcessMessage(TMessageType.MessageCommandDrain, 0);

        byte[]? output = null;
        while (true)
        {
            // Takes chunks until none remain, joining them; the callback always returns false,
            // unlike the decoder's Renegotiate.
            byte[]? chunk = MftHelper.TakeOutput(_transform, () => false, 1048576);
            if (chunk is null) break;
            output = output is null ? chunk : Concat(output, chunk);
        }
        return output;
    }

    private byte[]? EncodeAsync(long duration)
    {
        // Input is submitted only after a need-input event, and each submission uses up one.
        WaitFor(() => _needInput > 0);
        using (IMFSample sample = MftHelper.CreateSample(_yuv, _time, duration))
            _transform.ProcessInput(0, sample, 0);
        _needInput--;
        _time += duration;

        // After at least one have-output event, takes one output per counted event, pumping in
        // between because more events may arrive during the loop.
        WaitFor(() => _haveOutput > 0);
        byte[]? output = null;
        while (_haveOutput > 0)
        {
            _haveOutput--;
            byte[]? chunk = MftHelper.TakeOutput(_transform, () => false, 1048576);
            if (chunk is not null) output = output is null ? chunk : Concat(output, chunk);
            PumpEvents();
        }
        return output;
    }

    /// <summary>
    /// Polls events until the condition holds or 300 ms pass, then throws TimeoutException; the
    /// first 19 retries yield and later ones sleep 1 ms.
    /// </summary>
    private void WaitFor(Func<bool> ready)
    {
        long started = Stopwatch.GetTimestamp();
        for (int spins = 1; ; spins++)
        {
            PumpEvents();
            if (ready()) return;
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds > EventTimeoutMilliseconds)
                throw new TimeoutException("O codificador de hardware não respondeu.");
            if (spins < 20) Thread.Yield();
            else Thread.Sleep(1);
        }
    }

    private void PumpEvents()
    {
        while (true)
        {
            IMFMediaEvent? @event;
            // Drains all queued events; any failure other than the empty-queue code propagates to
            // the caller.
            try { @event = _events!.GetEvent(1); }
            catch (SharpGen.Runtime.SharpGenException exception)
                when (exception.ResultCode.Code == NoEventsAvailableCode) { break; }
            using (@event)
                switch ((int)@event.EventType)
                {
                    case NeedInputEvent: _needInput++; break;
                    case HaveOutputEvent: _haveOutput++; break;
                    case ErrorEvent: throw new InvalidOperationException("O codificador de hardware reportou um erro.");
                }
        }
    }

    public void Dispose()
    {
        try
        {
            // End-of-stream failures are ignored so the releases below still run.
            _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0);
            _transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        if (_codecApi is not null) Marshal.ReleaseComObject(_codecApi);
        _transform.Dispose();
        _events?.Dispose();
        if (_activate is not null)
        {
            // The activated object is shut down before the activate itself is released, and
            // shutdown failures are ignored.
            try { _activate.ShutdownObject(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            _activate.Dispose();
        }
    }
}
