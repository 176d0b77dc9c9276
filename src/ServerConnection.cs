using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace EndpointPilot;

/// <summary>
/// One TLS connection to the account and update services of the relay server: one JSON line each
/// way, then, for a download, the file's bytes. The server's certificate is pinned on first use
/// (RelayCertificatePin, through the two delegates). Cancelling the token closes the connection.
/// </summary>
internal sealed class ServerConnection : IDisposable
{
    private readonly TcpClient _client = new();
    private readonly CancellationTokenRegistration _closeOnCancel;
    private SslStream? _stream;

    private ServerConnection(CancellationToken cancellationToken) =>
        _closeOnCancel = cancellationToken.Register(_client.Dispose);

    public SslStream Stream => _stream!;

    /// <summary>
    /// Connects and checks the certificate: without a pin it is pinned; a different one throws
    /// CertificateChangedException, unless acceptChange, which pins the new one.
    /// </summary>
    public static async Task<ServerConnection> OpenAsync(
        Func<string?> getPin, Action<string?> setPin, bool acceptChange, CancellationToken cancellationToken)
    {
        var connection = new ServerConnection(cancellationToken);
        try
        {
            RelayEndpoint server = RelayEndpoint.Server;
            await connection._client.ConnectAsync(server.Host, server.Port);
            string? seen = null;
            bool changed = false;
            connection._stream = new SslStream(connection._client.GetStream(), false, (_, certificate, _, _) =>
            {
                using var sha256 = SHA256.Create();
                seen = BitConverter.ToString(sha256.ComputeHash(certificate!.GetRawCertData())).Replace('-', ':');
                changed = getPin() is { } pin && pin != seen;
                return !changed || acceptChange;
            });
            try
            {
                await connection._stream.AuthenticateAsClientAsync(server.Host, null, SslProtocols.Tls12, false);
            }
            catch (Exception) when (changed && !acceptChange)
            {
                throw new CertificateChangedException();
            }

            if (getPin() != seen)
            {
                setPin(seen);
            }
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Sends one JSON line and reads the answer's line.</summary>
    public async Task<ServerReply> RequestAsync(object request)
    {
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(request), (byte)'\n'];
        await Stream.WriteAsync(line, 0, line.Length);
        var reply = new MemoryStream();
        byte[] one = new byte[1];
        while (await Stream.ReadAsync(one, 0, 1) == 1 && one[0] != '\n')
        {
            reply.WriteByte(one[0]);
        }
        return JsonSerializer.Deserialize<ServerReply>(reply.ToArray())!;
    }

    public void Dispose()
    {
        _closeOnCancel.Dispose();
        _stream?.Dispose();
        _client.Dispose();
    }
}

/// <summary>The server's answer: Error ("expired", "refused") or the fields of the request's result.</summary>
internal sealed class ServerReply
{
    public string? Error { get; set; }
    public string? User { get; set; }
    public string? Token { get; set; }
    public List<UserContact>? Contacts { get; set; }
    public string? Version { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
}
