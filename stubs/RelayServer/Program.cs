// Stand-in for EndpointPilot's outside server (relay, accounts and contacts, updates): one small
// console program that any machine here runs. It listens on one TCP port. A connection that opens
// with a TLS handshake (first byte 0x16) goes to the account and update services (Services.cs);
// any other goes to the relay (Relay.cs).
//
//   dotnet run --project stubs/RelayServer -- [--port 45892] [--user name:password ...] [--update file version]
using System.Net;
using System.Net.Sockets;

var options = ServerOptions.Parse(args);
var listener = new TcpListener(IPAddress.Loopback, options.Port);
listener.Start();
// The tests read this line to learn the port (with --port 0 the system picks one).
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
var relay = new Relay();
var services = new Services(options);
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                byte[] first = new byte[1];
                if (await stream.ReadAsync(first) == 0) return;
                var replay = new ReplayStream(first[0], stream);
                if (first[0] == 0x16) await services.HandleAsync(replay);
                else await relay.HandleAsync(replay, client);
            }
            catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException) { }
        }
    });
}

/// <summary>Command-line settings of the server.</summary>
sealed class ServerOptions
{
    public int Port { get; private set; } = 45892;
    public Dictionary<string, string> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? UpdateFile { get; private set; }
    public string? UpdateVersion { get; private set; }

    public static ServerOptions Parse(string[] args)
    {
        var options = new ServerOptions();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[++i]); break;
                case "--user":
                    string[] pair = args[++i].Split(':', 2);
                    options.Users[pair[0]] = pair[1];
                    break;
                case "--update": options.UpdateFile = args[++i]; options.UpdateVersion = args[++i]; break;
                default: throw new ArgumentException("Unknown argument: " + args[i]);
            }
        }
        return options;
    }
}

/// <summary>Gives back the byte already read to tell TLS from relay traffic, then reads on.</summary>
sealed class ReplayStream(byte first, Stream inner) : Stream
{
    private bool _replayed;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_replayed || count == 0) return inner.Read(buffer, offset, count);
        _replayed = true;
        buffer[offset] = first;
        return 1;
    }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_replayed || buffer.Length == 0) return inner.ReadAsync(buffer, cancellationToken);
        _replayed = true;
        buffer.Span[0] = first;
        return ValueTask.FromResult(1);
    }
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        inner.WriteAsync(buffer, offset, count, cancellationToken);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        inner.WriteAsync(buffer, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
