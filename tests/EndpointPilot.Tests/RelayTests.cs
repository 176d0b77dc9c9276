using System.Net;
using System.Net.Sockets;

namespace EndpointPilot.Tests;

[Collection("RelayServer")]
public class RelayTests
{
    [Fact]
    public async Task ViewerReachesHostByCodeThroughTheRelayWhenTheDirectPortIsTaken()
    {
        using var server = new RelayServerFixture();
        RelayEndpoint relay = NewRelay();
        // Another program holds the direct port: the host registers without one.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var host = DirectConnection.AcceptViewerAsync(relay, ((IPEndPoint)taken.LocalEndpoint).Port, Timeout());
        Assert.Equal(0, (await WaitForPresenceAsync(relay, true)).DirectPort);
        taken.Stop();
        var viewer = await DirectConnection.ConnectToHostAsync(relay, Timeout());
        var (hostStream, hostDirect) = await host;
        Assert.False(viewer.Direct || hostDirect);
        await AssertBytesPassAsync(hostStream, viewer.Stream);
    }

    [Fact]
    public async Task ProbeSaysOnlineWhileTheHostIsRegisteredAndOfflineAfterIt()
    {
        using var server = new RelayServerFixture();
        RelayEndpoint relay = NewRelay();
        using var hosting = new CancellationTokenSource();
        var host = DirectConnection.AcceptViewerAsync(relay, 0, hosting.Token);
        HostPresence presence = await WaitForPresenceAsync(relay, true);
        Assert.Equal(UpdateClient.CurrentVersion.ToString(), presence.Version);
        hosting.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host);
        await WaitForPresenceAsync(relay, false);
        Assert.NotNull(await RelayClient.PingAsync(Timeout()));
    }

    [Fact]
    public async Task UnknownCodeIsUnavailable()
    {
        using var server = new RelayServerFixture();
        await Assert.ThrowsAsync<HostUnavailableException>(() => DirectConnection.ConnectToHostAsync(NewRelay(), Timeout()));
    }

    [Fact]
    public async Task ViewerConnectsDirectlyWhenTheHostListensAndEnabledIt()
    {
        using var server = new RelayServerFixture();
        RelayEndpoint relay = NewRelay();
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var host = DirectConnection.AcceptViewerAsync(relay, port, Timeout());
        await WaitForPresenceAsync(relay, true);
        DirectConnection.ViewerEnabled = true;
        try
        {
            var viewer = await DirectConnection.ConnectToHostAsync(relay, Timeout());
            var (hostStream, hostDirect) = await host;
            Assert.True(viewer.Direct && hostDirect);
            await AssertBytesPassAsync(hostStream, viewer.Stream);
            // The relay registration that lost the race is gone.
            await WaitForPresenceAsync(relay, false);
        }
        finally
        {
            DirectConnection.ViewerEnabled = false;
        }
    }

    [Fact]
    public void AccessCodesAre8To32AsciiLettersAndDigits()
    {
        Assert.True(RelayEndpoint.TryCreate(" abcd1234 ", out RelayEndpoint? relay));
        Assert.Equal("ABCD1234", relay.Code);
        Assert.True(RelayEndpoint.TryCreate(new string('Z', 32), out _));
        foreach (string? code in new[] { null, "", "ABC1234", new string('Z', 33), "ABCD-1234", "ABCDÉ1234" })
        {
            Assert.False(RelayEndpoint.TryCreate(code, out _));
        }
    }

    private static RelayEndpoint NewRelay()
    {
        RelayEndpoint.TryCreate(Guid.NewGuid().ToString("N").Substring(0, 16), out RelayEndpoint? relay);
        return relay!;
    }

    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    private static async Task<HostPresence> WaitForPresenceAsync(RelayEndpoint relay, bool online)
    {
        for (int attempt = 0; attempt < 200; attempt++)
        {
            if (await RelayClient.ProbeHostAsync(relay, CancellationToken.None) is { } presence && presence.Online == online)
            {
                return presence;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("presence never became " + online);
    }

    private static async Task AssertBytesPassAsync(Stream host, Stream viewer)
    {
        await viewer.WriteAsync([1, 2, 3], 0, 3);
        Assert.Equal(new byte[] { 1, 2, 3 }, await ReadAsync(host, 3));
        await host.WriteAsync([4, 5], 0, 2);
        Assert.Equal(new byte[] { 4, 5 }, await ReadAsync(viewer, 2));
        host.Dispose();
        viewer.Dispose();
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = await stream.ReadAsync(buffer, read, count - read);
            Assert.NotEqual(0, n);
            read += n;
        }
        return buffer;
    }
}
