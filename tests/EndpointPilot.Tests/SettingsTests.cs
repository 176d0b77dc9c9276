/*
 * Checks the settings store against the real settings.json in the user's local application data.
 * Loading repairs invalid values and writes the repair back, but a file cut short is left as it
 * is. A failed save undoes the change in memory. The app password and the unattended password are
 * checked against salted hashes, and recent connections are capped and kept unique. Most tests
 * load and save that one shared file, so a test starts from whatever an earlier one left behind;
 * that is why the recent-connections test clears its list first.
 */
using System.Text.Json;

// Tests share the settings file, the screen and the server stand-in: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndpointPilot.Tests;

public class SettingsTests
{
    /// <summary>
    /// The tests write and read this file directly, so it must be the path AppSettings loads from
    /// and saves to, or the on-disk assertions below check nothing.
    /// </summary>
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EndpointPilot", "settings.json");

    [Fact]
    public void LoadRepairsCodeQualityAndPortAndSaves()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Each repaired field is wrong in its own way: a code that is too short, a quality number
        // the test expects to fall back to Balanced, and port 80. The language is valid and must
        // come through unchanged.
        File.WriteAllText(FilePath, """{"RelayCode":"AB-12","StreamingQuality":7,"DirectConnectionPort":80,"Language":"en"}""");

        var settings = AppSettings.Load();

        // A repaired code is ten characters drawn from an alphabet that leaves out I, O, 0 and 1.
        Assert.Equal(10, settings.RelayCode.Length);
        Assert.All(settings.RelayCode, c => Assert.Contains(c, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"));
        Assert.Equal(StreamingQualityPreset.Balanced, settings.StreamingQuality);
        Assert.Equal(45893, settings.DirectConnectionPort);
        Assert.Equal("en", settings.Language);
        // Proves that Load also saved the repair: the code on disk equals the newly drawn one.
        Assert.Equal(settings.RelayCode, JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.GetProperty("RelayCode").GetString());

        // A file cut short is kept as it is, not replaced by the defaults.
        const string damaged = """{"RelayCode":"ABCDEFGH23","Contacts":[{"Name":"Ri""";
        File.WriteAllText(FilePath, damaged);
        // Save returns false instead of writing defaults over the unreadable file.
        bool saved = AppSettings.Load().Save();
        string kept = File.ReadAllText(FilePath);
        // Deleted before the asserts, so a failing assert does not leave the damaged file for
        // later tests.
        File.Delete(FilePath);
        Assert.False(saved);
        Assert.Equal(damaged, kept);
    }

    [Fact]
    public void FailedSaveRollsBackTheChange()
    {
        var settings = AppSettings.Load();
        Assert.True(settings.SetAppPassword("primeira-senha"));
        File.Delete(FilePath);
        // A folder with the file's name makes every later Save fail.
        Directory.CreateDirectory(FilePath);
        try
        {
            // Each failed Save must restore the previous hash. So after a failed set and a failed
            // clear, only the first password still verifies.
            Assert.False(settings.SetAppPassword("segunda-senha"));
            Assert.False(settings.ClearAppPassword());
            Assert.True(settings.VerifyAppPassword("primeira-senha"));
            Assert.False(settings.VerifyAppPassword("segunda-senha"));
        }
        finally { Directory.Delete(FilePath); }
    }

    [Fact]
    public void AppPasswordIsCheckedAgainstItsSaltedHash()
    {
        string hash = AppPasswordProtection.CreateHash("segredo-123");
        // Two hashes of the same password differ, so each hash carries its own salt.
        Assert.NotEqual(hash, AppPasswordProtection.CreateHash("segredo-123"));
        Assert.True(AppPasswordProtection.Verify("segredo-123", hash));
        Assert.False(AppPasswordProtection.Verify("segredo-124", hash));
        // An empty password, an empty hash and a hash in no known format all give false rather
        // than an exception.
        Assert.False(AppPasswordProtection.Verify("", hash));
        Assert.False(AppPasswordProtection.Verify("segredo-123", ""));
        Assert.False(AppPasswordProtection.Verify("segredo-123", "texto sem formato"));
    }

    [Fact]
    public void UnattendedPasswordCountsOnlyWhileEnabled()
    {
        var settings = AppSettings.Load();
        Assert.True(settings.SetUnattendedAccess(true, "acesso-livre"));
        Assert.True(settings.VerifyUnattendedPassword("acesso-livre"));
        Assert.False(settings.VerifyUnattendedPassword(null));
        // Enabling again with a null password keeps the stored hash.
        Assert.True(settings.SetUnattendedAccess(true, null));
        Assert.True(settings.VerifyUnattendedPassword("acesso-livre"));
        // Disabling drops the hash, so the old password stops counting.
        Assert.True(settings.SetUnattendedAccess(false, null));
        Assert.Null(settings.UnattendedAccessPasswordHash);
        Assert.False(settings.VerifyUnattendedPassword("acesso-livre"));
    }

    [Fact]
    public void RecentConnectionsKeepTenOutgoingUniqueCodesNewestFirst()
    {
        var settings = AppSettings.Load();
        // Clears whatever earlier tests left in the shared file.
        settings.ClearRecentConnections();
        settings.AddRecentConnection(new RecentConnection { Name = "Entrada", Code = "INCOMING1", Outgoing = false });
        // Adds eleven outgoing codes, CODE0000 up to CODE00010. Only ten fit, so the oldest,
        // CODE0000, drops out.
        for (int i = 0; i < 11; i++)
            settings.AddRecentConnection(new RecentConnection { Name = "PC " + i, Code = "CODE000" + i, Outgoing = true });
        // This is CODE0005 in lower case. It replaces that entry and moves it to the front, which
        // shows that codes match without regard to case.
        settings.AddRecentConnection(new RecentConnection { Name = "Outra vez", Code = "code0005", Outgoing = true });

        Assert.Equal(10, settings.RecentConnections.Count);
        Assert.Equal("Outra vez", settings.RecentConnections[0].Name);
        Assert.Single(settings.RecentConnections, c => string.Equals(c.Code, "CODE0005", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(settings.RecentConnections, c => c.Code is "INCOMING1" or "CODE0000");
        // A fresh Load also sees ten entries, so each add was saved.
        Assert.Equal(10, AppSettings.Load().RecentConnections.Count);
    }
}
