using System.Security.Cryptography;

namespace EndpointPilot;

/// <summary>Thrown when peers use different incompatible secure protocol versions.</summary>
internal sealed class ProtocolVersionException : CryptographicException
{
    /// <summary>Creates the exception with the version advertised by the peer.</summary>
    public ProtocolVersionException(byte remoteVersion)
        : base("O outro computador usa uma versão incompatível do protocolo seguro.")
        => RemoteVersion = remoteVersion;

    /// <summary>The unsupported version advertised by the peer.</summary>
    public byte RemoteVersion { get; }
}
