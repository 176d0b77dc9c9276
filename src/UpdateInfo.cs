namespace EndpointPilot;

/// <summary>A version published at the server, or the version read from a downloaded file.</summary>
internal sealed record UpdateInfo(Version Version);
