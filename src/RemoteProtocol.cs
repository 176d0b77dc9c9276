/*
 * Fixes the one-byte type ids of the remote channel, grouped by direction, plus the leading bytes
 * of JPEG and PNG images. Host and viewer must use identical values, so any change here has to be
 * made on both sides together.
 */
namespace EndpointPilot;

/// <summary>
/// Message type ids exchanged between Host and Viewer on the remote channel.
/// </summary>
internal static class RemoteProtocol
{
    /// <summary>
    /// 0xFF and 0x89 are the standard first bytes of JPEG and PNG data. No message id below equals
    /// either, so a message id never looks like the start of an image.
    /// </summary>
    public const byte JpegImageStart = 0xFF;
    public const byte PngImageStart = 0x89;

    /// <summary>
    /// Ids run contiguously from 0xC0 to 0xCE, never overlapping the viewer range.
    /// </summary>
    public static class HostToViewer
    {
        public const byte CursorChanged = 0xC0;
        public const byte KeepAlive = 0xC1;
        public const byte FolderListing = 0xC2;
        public const byte DownloadStart = 0xC3;
        public const byte DownloadChunk = 0xC4;
        public const byte DownloadEnd = 0xC5;
        public const byte DownloadAbort = 0xC6;
        public const byte ScreenInfo = 0xC7;
        public const byte AudioData = 0xC8;
        public const byte AudioFormat = 0xC9;
        public const byte ScreenRegion = 0xCA;
        public const byte VideoFrame = 0xCB;
        public const byte ClipboardText = 0xCC;
        public const byte ClipboardFiles = 0xCD;
        public const byte SessionEnded = 0xCE;
    }

    /// <summary>
    /// Ids run contiguously from 0x40 to 0x52, below every host id.
    /// </summary>
    public static class ViewerToHost
    {
        public const byte ClipboardText = 0x40;
        public const byte FileStart = 0x41;
        public const byte FileChunk = 0x42;
        public const byte FileEnd = 0x43;
        public const byte FileAbort = 0x44;
        public const byte ListFolder = 0x45;
        public const byte SetUploadFolder = 0x46;
        public const byte DownloadRequest = 0x47;
        public const byte SetReplaceNames = 0x48;
        public const byte SelectScreen = 0x49;
        public const byte LockHostMouse = 0x4A;
        public const byte ClipboardFilesBegin = 0x4B;
        public const byte ClipboardFilesEnd = 0x4C;
        public const byte ToggleAudio = 0x4D;
        public const byte VideoCodec = 0x4E;
        public const byte RequestFullFrame = 0x4F;
        public const byte RequestClipboardText = 0x50;
        public const byte SecureAttention = 0x51;
        public const byte DownloadCancel = 0x52;
    }
}
