namespace EndpointPilot;

/// <summary>The relay server presents another certificate than the pinned one.</summary>
internal sealed class CertificateChangedException()
    : Exception(Loc.T("O certificado do servidor mudou desde a primeira ligação."))
{
}
