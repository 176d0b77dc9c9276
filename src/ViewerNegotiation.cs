/*
 * Keeps one viewer's negotiation state: whether it declared H.264 support and whether it has a
 * full-frame request waiting. The static methods build the matching protocol messages, a codec
 * byte followed by 1 or 0, and a single request byte.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace EndpointPilot
{
    internal sealed class ViewerNegotiation
    {
        private volatile bool _fullFrameRequested;

        /// <summary>Whether the opening viewer declared it can decode h264.</summary>
        public volatile bool ViewerSupportsH264;

        public static byte[] EncodeSupport(bool supported)
            => new byte[] { RemoteProtocol.ViewerToHost.VideoCodec, supported ? (byte)1 : (byte)0 };

        public static byte[] EncodeFullFrameRequest()
            => new byte[] { RemoteProtocol.ViewerToHost.RequestFullFrame };

        public void RequestFullFrame()
            => _fullFrameRequested = true;

        /// <summary>
        /// Returns true once for each pending request and clears it; several requests made before a
        /// take collapse into one.
        /// </summary>
        public bool TakeFullFrameRequest()
        {
            if (!_fullFrameRequested)
                return false;
            _fullFrameRequested = false;
            return true;
        }
    }
}
