namespace EndpointPilot;

/// <summary>A failed account request; the message is shown to the user.</summary>
internal sealed class AccountException(string message, bool sessionExpired = false) : Exception(message)
{
    /// <summary>The server no longer knows the token: the user must sign in again.</summary>
    public bool SessionExpired { get; } = sessionExpired;
}
