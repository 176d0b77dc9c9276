using System.Net.Sockets;

namespace EndpointPilot;

/// <summary>
/// The user's account and contact list at the relay server. A changed server certificate throws
/// CertificateChangedException; every other failure, timeouts included, AccountException.
/// </summary>
internal sealed class AccountClient(Func<string?> getPin, Action<string?> setPin)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public Task<AccountSession> LoginAsync(string user, string password) =>
        SendAsync(new { Op = "login", User = user, Password = password },
            reply => new AccountSession(reply.User!, reply.Token!, ContactsOf(reply)));

    /// <summary>Ends the session at the server; never throws.</summary>
    public async Task LogoutAsync(string user, string token)
    {
        try
        {
            await SendAsync(new { Op = "logout", User = user, Token = token }, _ => 0);
        }
        catch (Exception exception) when (exception is AccountException or CertificateChangedException)
        {
        }
    }

    /// <summary>
    /// Pins the server's certificate if it changed and confirm agrees; true when the pin was
    /// replaced. Never throws.
    /// </summary>
    public async Task<bool> AcceptCertificateChangeAsync(Func<bool> confirm)
    {
        string? previous = getPin();
        try
        {
            using var timeout = new CancellationTokenSource(Timeout);
            using var connection = await ServerConnection.OpenAsync(getPin, setPin, acceptChange: false, timeout.Token);
        }
        catch (CertificateChangedException)
        {
            // Asked only once a change was seen; the new certificate is pinned on a connection of
            // its own, with its own timeout, since the answer may take longer than one.
            if (!confirm()) return false;
            try
            {
                using var timeout = new CancellationTokenSource(Timeout);
                using var connection = await ServerConnection.OpenAsync(getPin, setPin, acceptChange: true, timeout.Token);
            }
            catch (Exception)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return previous is not null && previous != getPin();
    }

    public Task<List<UserContact>> GetContactsAsync(string user, string token) =>
        SendAsync(new { Op = "contacts", User = user, Token = token }, ContactsOf);

    /// <summary>Adds contacts (a code already in the list is skipped) and returns the whole list.</summary>
    public Task<List<UserContact>> AddContactsAsync(string user, string token, IEnumerable<UserContact> contacts) =>
        SendAsync(new { Op = "add", User = user, Token = token, Contacts = contacts }, ContactsOf);

    public Task<List<UserContact>> RenameContactAsync(string user, string token, string code, string name) =>
        SendAsync(new { Op = "rename", User = user, Token = token, Code = code, Name = name }, ContactsOf);

    public Task<List<UserContact>> RemoveContactAsync(string user, string token, string code) =>
        SendAsync(new { Op = "remove", User = user, Token = token, Code = code }, ContactsOf);

    private static List<UserContact> ContactsOf(ServerReply reply) => reply.Contacts ?? throw new InvalidDataException();

    private async Task<T> SendAsync<T>(object request, Func<ServerReply, T> result)
    {
        try
        {
            using var timeout = new CancellationTokenSource(Timeout);
            using var connection = await ServerConnection.OpenAsync(getPin, setPin, acceptChange: false, timeout.Token);
            ServerReply reply = await connection.RequestAsync(request);
            return reply.Error switch
            {
                null => result(reply),
                "expired" => throw new AccountException(Loc.T("A sessão expirou. Inicie sessão novamente."), sessionExpired: true),
                _ => throw new AccountException(Loc.T("O pedido não foi aceite. Tente novamente.")),
            };
        }
        catch (SocketException)
        {
            throw new AccountException(Loc.T("Não foi possível ligar ao servidor. Verifique a ligação à Internet."));
        }
        catch (Exception exception) when (exception is not (AccountException or CertificateChangedException))
        {
            throw new AccountException(Loc.T("Não foi possível ligar ao servidor. Tente novamente."));
        }
    }
}
