namespace EndpointPilot;

/// <summary>A failed update check or download; the message is shown to the user.</summary>
internal sealed class UpdateException(string message) : Exception(message)
{
}
