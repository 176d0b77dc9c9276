namespace EndpointPilot;

/// <summary>What the relay knows of a host code: online, the host's version and where it listens directly
/// (DirectPort 0 = no direct connection).</summary>
internal sealed record HostPresence(bool Online, string? Version, string? DirectHost, int DirectPort);
