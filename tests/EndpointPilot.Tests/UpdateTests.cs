/*
 * Checks the update client against the relay fixture, started in update mode with a published file
 * and version. A newer version is found and downloaded byte for byte, with progress running from 0
 * to 1. A file changed after publishing is refused as damaged. With nothing published, the check
 * returns null and a download fails.
 */
namespace EndpointPilot.Tests;

[Collection("RelayServer")]
public class UpdateTests
{
    // Any small assembly newer than the program serves as the published update: xunit's own.
    private static readonly string Published = typeof(FactAttribute).Assembly.Location;
    private static readonly Version PublishedVersion = typeof(FactAttribute).Assembly.GetName().Version;

    private static UpdateClient CreateClient() => new(getPin: () => null, setPin: _ => { });

    [Fact]
    public async Task FindsAndDownloadsNewerVersion()
    {
        using var server = new RelayServerFixture("--update", Published, PublishedVersion.ToString());
        UpdateClient client = CreateClient();
        // Guards the premise the check relies on: xunit's assembly version is above the program's.
        Assert.True(PublishedVersion > UpdateClient.CurrentVersion);

        UpdateInfo? update = await client.CheckAsync(CancellationToken.None);
        Assert.Equal(PublishedVersion, update?.Version);
        // The path sits in a random folder that does not exist yet, so DownloadAsync has to create
        // it.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "update", "EndpointPilot.exe");
        var reports = new List<double>();
        UpdateInfo downloaded = await client.DownloadAsync(path, new SyncProgress(reports.Add), CancellationToken.None);
        Assert.Equal(PublishedVersion, downloaded.Version);
        Assert.Equal(File.ReadAllBytes(Published), File.ReadAllBytes(path));
        Assert.Equal(0, reports.First());
        Assert.Equal(1, reports.Last());
    }

    [Fact]
    public async Task RefusesDamagedDownload()
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        using var server = new RelayServerFixture("--update", file, "99.0");
        // Rewritten after the fixture started with it, so the bytes served no longer match what
        // was published.
        File.WriteAllBytes(file, [1, 2, 3, 5]);

        var failure = await Assert.ThrowsAsync<UpdateException>(() =>
            CreateClient().DownloadAsync(Path.GetTempFileName(), new SyncProgress(_ => { }), CancellationToken.None));
        Assert.Equal("A atualização descarregada está danificada. Tente novamente.", failure.Message);
    }

    [Fact]
    public async Task NothingPublished()
    {
        using var server = new RelayServerFixture();
        Assert.Null(await CreateClient().CheckAsync(CancellationToken.None));
        var failure = await Assert.ThrowsAsync<UpdateException>(() =>
            CreateClient().DownloadAsync(Path.GetTempFileName(), new SyncProgress(_ => { }), CancellationToken.None));
        Assert.Equal("Não foi possível obter a atualização.", failure.Message);
    }

    /// <summary>
    /// Reports on the calling thread. Progress&lt;T&gt; posts to a captured context instead, which
    /// could leave the list incomplete when DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
