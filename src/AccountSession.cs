namespace EndpointPilot;

/// <summary>A signed-in account: the server's spelling of the user, the session token and the contact list.</summary>
internal sealed record AccountSession(string User, string Token, List<UserContact> Contacts);
