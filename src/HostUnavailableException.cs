namespace EndpointPilot;

/// <summary>Thrown when the relay reports the host's code offline or unknown.</summary>
internal sealed class HostUnavailableException()
    : Exception(Loc.T("Não foi possível ligar. Confirme se o outro computador tem o EndpointPilot aberto."));
