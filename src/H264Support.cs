/*
 * Groups small H.264 helpers: a per-viewer record of codec support and pending full-frame requests
 * with their wire messages, a once-per-process Media Foundation start, and size alignment. It also
 * holds scans of start-code-delimited byte streams for key frames and parameter sets, a cached
 * decoder probe, and packing of two ints into one 64-bit value. One lock guards both startup and
 * the decoder probe.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace EndpointPilot;

internal sealed class ViewerNegotiation
{
    /// <summary>
    /// Repeated requests before a take collapse into one pending request.
    /// </summary>
    private volatile bool _fullFrameRequested;
    public volatile bool ViewerSupportsH264;

    /// <summary>
    /// A two-byte message: the codec message id followed by 1 or 0.
    /// </summary>
    public static byte[] EncodeSupport(bool supported) => [RemoteProtocol.ViewerToHost.VideoCodec, supported ? (byte)1 : (byte)0];
    public static byte[] EncodeFullFrameRequest() => [RemoteProtocol.ViewerToHost.RequestFullFrame];

    public void RequestFullFrame() => _fullFrameRequested = true;

    /// <summary>
    /// Returns true at most once per request and clears it, so one full frame is sent per take.
    /// </summary>
    public bool TakeFullFrameRequest()
    {
        if (!_fullFrameRequested)
            return false;
        _fullFrameRequested = false;
        return true;
    }
}

/// <summary>Suporte a H.264: inicia o Media Foundation, analisa unidades NAL e informa se há decodificador.</summary>
internal static class H264Support
{
    private static readonly object Gate = new();
    private static bool _started;
    private static bool? _decoderAvailable;

    internal static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    internal static readonly Guid FormatH264 = new("34363248-0000-0010-8000-00AA00389B71");
    internal static readonly Guid FormatNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    internal static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    internal static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    internal static readonly Guid AverageBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    internal static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    internal static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    internal static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    internal static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    internal static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    internal static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    internal static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (_started)
                return;
            // _started is set only after MFStartup succeeds, so a failed start throws and the next
            // caller tries again.
            MediaFactory.MFStartup(true).CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// Clears the lowest bit and keeps at least 2: 1921x1081 becomes 1920x1080, and 1x1 becomes
    /// 2x2.
    /// </summary>
    public static Size AlignSize(Size size) =>
        new(Math.Max(2, size.Width & ~1), Math.Max(2, size.Height & ~1));

    public static bool IsKeyFrame(ReadOnlySpan<byte> data)
    {
        // Walks 00 00 01 start codes, which also matches the tail of 00 00 00 01. For 00 00 00 01
        // 67 … 00 00 01 65, header 0x67 gives type 7 and is skipped, then 0x65 gives type 5 and
        // the result is true.
        for (int index = 0; index + 3 < data.Length; index++)
        {
            if (data[index] != 0 || data[index + 1] != 0 || data[index + 2] != 1)
                continue;
            int nalType = data[index + 3] & 0x1F;
            if (nalType == 5)
                return true;
            // The first slice decides: type 1 is a non-IDR slice, so later NAL units are not
            // examined.
            if (nalType == 1)
                return false;
            // With the loop increment, the scan resumes at the NAL header byte just past the
            // matched start code.
            index += 2;
        }
        return false;
    }

    public static bool HasParameterSets(ReadOnlySpan<byte> data)
    {
        for (int index = 0; index + 3 < data.Length; index++)
        {
            if (data[index] != 0 || data[index + 1] != 0 || data[index + 2] != 1)
                continue;
            // Type 7 is a sequence parameter set; one anywhere in the buffer is enough.
            if ((data[index + 3] & 0x1F) == 7)
                return true;
            index += 2;
        }
        return false;
    }

    public static bool IsDecoderAvailable()
    {
        lock (Gate)
        {
            // The probe runs once and its result is cached for the process; the trial decoder is
            // disposed immediately.
            if (!_decoderAvailable.HasValue)
            {
                using H264Decoder? decoder = H264Decoder.TryCreate();
                _decoderAvailable = decoder is not null;
            }
            return _decoderAvailable.Value;
        }
    }

    /// <summary>
    /// low is cast to uint first so a negative value cannot sign-extend over the high half;
    /// Pack(1920, 1080) gives 0x0000078000000438.
    /// </summary>
    internal static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;
}
