using System.Security.Cryptography;

namespace EndpointPilot;

/// <summary>Thrown when a previously trusted host code now presents a different key.</summary>
internal sealed class HostIdentityChangedException : CryptographicException
{
    /// <summary>Creates the exception with the mismatched pinned key.</summary>
    public HostIdentityChangedException(string code, string expectedPin, string actualPin)
        : base("A identidade do anfitrião mudou desde a última ligação.")
    {
        // Both pins are kept with the host code, so a handler can tell which key was trusted and
        // which is presented now.
        Code = code;
        ExpectedPin = expectedPin;
        ActualPin = actualPin;
    }

    /// <summary>Normalized host connection code.</summary>
    public string Code { get; }

    /// <summary>Public-key pin previously trusted by the viewer.</summary>
    public string ExpectedPin { get; }

    /// <summary>Public-key pin supplied by the current host certificate.</summary>
    public string ActualPin { get; }
}
