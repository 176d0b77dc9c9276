// Relay part of the server stand-in (stands in for EndpointPilot's relay server). Plain TCP: one command
// line per connection, one reply line, then a paired host and viewer pass raw bytes both ways.
//   PING                          -> PONG
//   PROBE code                    -> ONLINE version address directPort | OFFLINE
//   HOST code directPort version  -> PAIRED once a viewer came (the registration ends when the host closes)
//   VIEW code                     -> PAIRED | OFFLINE
using System.Net;
using System.Net.Sockets;
using System.Text;

sealed class Relay
{
    private readonly object _gate = new();
    private readonly Dictionary<string, WaitingHost> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _sessionCounts = new(StringComparer.OrdinalIgnoreCase);
    // "version address directPort" of each code's latest registration, for probes.
    private readonly Dictionary<string, string> _presence = new(StringComparer.OrdinalIgnoreCase);

    public async Task HandleAsync(Stream stream, TcpClient client)
    {
        string[] command = (await ReadLineAsync(stream)).Split(' ');
        switch (command[0])
        {
            case "PING":
                await WriteLineAsync(stream, "PONG");
                break;
            case "PROBE":
                string? presence;
                lock (_gate)
                {
                    presence = _waiting.ContainsKey(command[1]) || _sessionCounts.GetValueOrDefault(command[1]) > 0
                        ? _presence[command[1]] : null;
                }
                await WriteLineAsync(stream, presence is null ? "OFFLINE" : "ONLINE " + presence);
                break;
            case "HOST":
                await HostAsync(stream, client, command[1], $"{command[3]} {((IPEndPoint)client.Client.RemoteEndPoint!).Address} {command[2]}");
                break;
            case "VIEW":
                WaitingHost? host;
                lock (_gate)
                {
                    if (_waiting.Remove(command[1], out host))
                    {
                        host.Paired = true;
                        _sessionCounts[command[1]] = _sessionCounts.GetValueOrDefault(command[1]) + 1;
                    }
                }
                if (host is null)
                {
                    await WriteLineAsync(stream, "OFFLINE");
                    break;
                }
                try
                {
                    await PairAsync(host, stream, client);
                }
                finally
                {
                    lock (_gate) _sessionCounts[command[1]]--;
                    host.Done.TrySetResult();
                }
                break;
        }
    }

    // Registers the host and keeps its connection until the host closes it or the paired session ends.
    private async Task HostAsync(Stream stream, TcpClient client, string code, string presence)
    {
        byte[] first = new byte[1];
        var host = new WaitingHost(stream, client, stream.ReadAsync(first).AsTask(), first);
        lock (_gate)
        {
            _waiting[code] = host;
            _presence[code] = presence;
        }
        await Task.WhenAny(host.FirstRead, host.Done.Task);
        bool paired;
        lock (_gate)
        {
            // Closed before any viewer came: the registration ends.
            paired = host.Paired;
            if (!paired && _waiting.TryGetValue(code, out WaitingHost? current) && ReferenceEquals(current, host)) _waiting.Remove(code);
        }
        if (paired) await host.Done.Task;
    }

    private static async Task PairAsync(WaitingHost host, Stream viewer, TcpClient viewerClient)
    {
        await WriteLineAsync(host.Stream, "PAIRED");
        await WriteLineAsync(viewer, "PAIRED");
        Task toHost = viewer.CopyToAsync(host.Stream);
        Task toViewer = Task.Run(async () =>
        {
            // The host's first byte was already read while it waited.
            if (await host.FirstRead == 0) return;
            await viewer.WriteAsync(host.First);
            await host.Stream.CopyToAsync(viewer);
        });
        await Task.WhenAny(toHost, toViewer);
        host.Client.Dispose();
        viewerClient.Dispose();
        try
        {
            await Task.WhenAll(toHost, toViewer);
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        byte[] one = new byte[1];
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n') line.Add(one[0]);
        return Encoding.ASCII.GetString(line.ToArray());
    }

    private static Task WriteLineAsync(Stream stream, string line) => stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n")).AsTask();

    private sealed record WaitingHost(Stream Stream, TcpClient Client, Task<int> FirstRead, byte[] First)
    {
        public bool Paired { get; set; }
        public TaskCompletionSource Done { get; } = new();
    }
}
