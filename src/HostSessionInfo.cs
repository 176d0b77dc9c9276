namespace EndpointPilot;

/// <summary>
/// Carries the remote address, whether control is allowed, the start time and whether the link is direct.
/// </summary>
internal sealed record HostSessionInfo(string RemoteAddress, bool ControlAllowed, DateTime StartedAt, bool Direct);
