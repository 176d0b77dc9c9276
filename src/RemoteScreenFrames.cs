/*
 * Encodes and recognizes the screen frame formats sent from host to viewer, each tagged by its
 * first byte. Region frames put a target rectangle before the image data, and video frames put a
 * picture size there, both as big-endian 16-bit fields. The Try methods parse these back and
 * reject zero dimensions. The Is checks also need at least one byte past the header, so a
 * header-only frame counts as neither kind.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;

namespace EndpointPilot;

// Wire markers for screen-transport frames: a region frame carries its target rectangle in a 9-byte header, a video frame its size in a 5-byte header.
internal static class RemoteScreenFrames
{
    public const byte RegionMarker = RemoteProtocol.HostToViewer.ScreenRegion;
    public const int RegionHeaderSize = 9;
    public const byte VideoMarker = RemoteProtocol.HostToViewer.VideoFrame;
    public const int VideoHeaderSize = 5;

    /// <summary>
    /// An empty array fails both IsRegion and IsVideo. FrameBatchQueue inserts this shared instance
    /// at the head of a batch to mark dropped video.
    /// </summary>
    public static readonly byte[] VideoGap = [];

    public static bool IsRegion(byte[] frame) => frame.Length > RegionHeaderSize && frame[0] == RegionMarker;

    public static bool IsVideo(byte[] frame) => frame.Length > VideoHeaderSize && frame[0] == VideoMarker;

    // A frame marked 0xFF, any video frame, or a region whose payload begins with 0xFF.
    public static bool IsTimed(byte[] frame) => frame.Length > 0 && (frame[0] == RemoteProtocol.JpegImageStart || IsVideo(frame) || IsRegion(frame) && frame[RegionHeaderSize] == RemoteProtocol.JpegImageStart);

    public static byte[] EncodeVideo(Size size, byte[] data)
    {
        byte[] message = new byte[VideoHeaderSize + data.Length];
        message[0] = VideoMarker;
        // Dimensions are truncated to 16 bits, so a width of 70000 would be sent as 4464.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(1), (ushort)size.Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(3), (ushort)size.Height);
        data.CopyTo(message, VideoHeaderSize);
        return message;
    }

    public static bool TryParseVideo(byte[] frame, out Size size)
    {
        size = Size.Empty;
        if (!IsVideo(frame))
        {
            return false;
        }
        // Reads the same offsets EncodeVideo writes, and the data starts at byte 5.
        ushort width = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(1, 2)), height = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(3, 2));
        size = new Size(width, height);
        return width > 0 && height > 0;
    }

    // Header: marker, then X, Y, width and height as big-endian 16-bit values.
    public static void WriteRegionHeader(Stream stream, Rectangle area)
    {
        Span<byte> header = stackalloc byte[RegionHeaderSize];
        header[0] = RegionMarker;
        // Values are cast to ushort, so a negative X or Y wraps, with -1 becoming 65535.
        BinaryPrimitives.WriteUInt16BigEndian(header[1..], (ushort)area.X);
        BinaryPrimitives.WriteUInt16BigEndian(header[3..], (ushort)area.Y);
        BinaryPrimitives.WriteUInt16BigEndian(header[5..], (ushort)area.Width);
        BinaryPrimitives.WriteUInt16BigEndian(header[7..], (ushort)area.Height);
        stream.Write(header);
    }

    public static bool TryParseRegion(byte[] frame, out Rectangle area)
    {
        area = Rectangle.Empty;
        if (!IsRegion(frame))
        {
            return false;
        }
        // Width and height sit at offsets 5 and 7, and a zero in either rejects the frame, while X
        // and Y may take any value.
        ushort width = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(5, 2)), height = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(7, 2));
        if (width == 0 || height == 0)
        {
            return false;
        }
        area = new Rectangle(BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(1, 2)), BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(3, 2)), width, height);
        return true;
    }
}
