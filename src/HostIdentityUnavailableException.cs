using System.Security.Cryptography;

namespace EndpointPilot;

/// <summary>
/// Thrown when a viewer-requested direct local host cannot supply the trusted
/// identity material needed to create a new authenticated session.
/// </summary>
internal sealed class HostIdentityUnavailableException : CryptographicException
{
    /// <summary>Creates the exception for an unavailable or corrupted identity file.</summary>
    public HostIdentityUnavailableException(string path, Exception inner)
        : base("A identidade do anfitrião não está disponível ou não é de confiança.", inner)
        => Path = path;

    /// <summary>The file the host could not read as trusted identity material.</summary>
    public string Path { get; }
}
