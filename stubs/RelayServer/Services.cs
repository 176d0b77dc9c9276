// Account and update part of the server stand-in. Over TLS with its own self-signed certificate,
// made at start (so a restart shows the clients a new one), it reads one JSON request line and
// answers with one JSON line; a download then sends the update file's bytes. Accounts come from
// --user, tokens and contact lists live in memory (a restart forgets them), and --update names
// the file it serves, whose size and SHA-256 it reads at start.
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

/// <summary>Account and update part of the server stand-in.</summary>
sealed class Services(ServerOptions options)
{
    private readonly X509Certificate2 _certificate = new CertificateRequest(
            "CN=EndpointPilot relay", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    private readonly byte[]? _update = options.UpdateFile is null ? null : File.ReadAllBytes(options.UpdateFile);
    private readonly Dictionary<string, string> _tokens = [];
    private readonly Dictionary<string, List<Contact>> _contacts = new(StringComparer.OrdinalIgnoreCase);

    public async Task HandleAsync(Stream stream)
    {
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(_certificate);
        string? line = await new StreamReader(tls).ReadLineAsync();
        if (line is null) return;
        Request request = JsonSerializer.Deserialize<Request>(line)!;
        Reply reply;
        lock (_contacts) reply = Answer(request);
        await tls.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
        await tls.WriteAsync("\n"u8.ToArray());
        if (request.Op == "download" && reply.Version is not null)
        {
            using FileStream file = File.OpenRead(options.UpdateFile!);
            await file.CopyToAsync(tls);
        }
        await tls.FlushAsync();
    }

    private Reply Answer(Request request)
    {
        if (request.Op == "login")
        {
            string? user = options.Users.Keys.FirstOrDefault(name => string.Equals(name, request.User, StringComparison.OrdinalIgnoreCase));
            if (user is null || options.Users[user] != request.Password) return new Reply { Error = "refused" };
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = user;
            return new Reply { User = user, Token = token, Contacts = ContactsOf(user) };
        }
        if (request.Op is "check" or "download")
        {
            return _update is null ? new Reply()
                : new Reply { Version = options.UpdateVersion, Size = _update.Length, Sha256 = Convert.ToHexString(SHA256.HashData(_update)) };
        }
        if (request.Token is null || !_tokens.TryGetValue(request.Token, out string? owner)
            || !string.Equals(owner, request.User, StringComparison.OrdinalIgnoreCase))
        {
            return new Reply { Error = "expired" };
        }

        List<Contact> contacts = _contacts.TryGetValue(owner, out var list) ? list : _contacts[owner] = [];
        Contact? named = contacts.Find(contact => SameCode(contact, request.Code));
        switch (request.Op)
        {
            case "logout": _tokens.Remove(request.Token); return new Reply();
            case "contacts": break;
            case "add":
                foreach (Contact added in request.Contacts ?? [])
                {
                    if (!contacts.Exists(contact => SameCode(contact, added.Code))) contacts.Add(added);
                }
                break;
            case "rename" when named is not null && request.Name is not null: named.Name = request.Name; break;
            case "remove": contacts.RemoveAll(contact => SameCode(contact, request.Code)); break;
            default: return new Reply { Error = "refused" };
        }
        return new Reply { Contacts = ContactsOf(owner) };
    }

    // Access codes compare case-insensitively.
    private static bool SameCode(Contact contact, string? code) => string.Equals(contact.Code, code, StringComparison.OrdinalIgnoreCase);

    private List<Contact> ContactsOf(string user) =>
        _contacts.TryGetValue(user, out var contacts) ? [.. contacts.Select(contact => new Contact { Name = contact.Name, Code = contact.Code })] : [];
}

sealed class Contact
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
}

sealed class Request
{
    public string? Op { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? Token { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public List<Contact>? Contacts { get; set; }
}

sealed class Reply
{
    public string? Error { get; set; }
    public string? User { get; set; }
    public string? Token { get; set; }
    public List<Contact>? Contacts { get; set; }
    public string? Version { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
}
