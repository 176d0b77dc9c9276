namespace EndpointPilot.Tests;

public class SettingsTests
{
    [Fact]
    public void AppPasswordIsCheckedAgainstItsHash()
    {
        string hash = AppPasswordProtection.CreateHash("segredo-123");
        Assert.True(AppPasswordProtection.Verify("segredo-123", hash));
        Assert.False(AppPasswordProtection.Verify("segredo-124", hash));
        Assert.False(AppPasswordProtection.Verify("", hash));
        Assert.False(AppPasswordProtection.Verify("segredo-123", null));
    }
}
