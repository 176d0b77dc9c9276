namespace EndpointPilot;

/// <summary>
/// Carries the remote address, whether control is allowed and the start time.
/// </summary>
internal sealed record HostSessionInfo(string RemoteAddress, bool ControlAllowed, DateTime StartedAt);
