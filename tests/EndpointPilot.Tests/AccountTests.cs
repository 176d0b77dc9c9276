/*
 * Tests AccountClient against a relay server fixture whose --user argument takes a name and
 * password separated by a colon. The tests cover signing in, editing contacts, signing out, a
 * refused password, a certificate change after a restart, and a server that is not running. Every
 * client reads and writes its pin only through the _pin field, so a test can check exactly when a
 * new pin is stored or the old one kept.
 */
namespace EndpointPilot.Tests;

[Collection("RelayServer")]
public class AccountTests
{
    /// <summary>
    /// xunit makes a new class instance for each test, so every test starts with no pin stored.
    /// </summary>
    private string? _pin;

    private AccountClient CreateClient() => new(() => _pin, pin => _pin = pin);

    [Fact]
    public async Task SignsInKeepsContactsAndSignsOut()
    {
        // The password holds a space, and the login below uses "ana" while the session reports
        // "Ana", the name as the server was given it.
        using var server = new RelayServerFixture("--user", "Ana:segredo 1");
        AccountClient client = CreateClient();

        AccountSession session = await client.LoginAsync("ana", "segredo 1");
        Assert.Equal("Ana", session.User);
        Assert.Empty(session.Contacts);
        // The first successful login stores the server's pin through the setter delegate.
        Assert.NotNull(_pin);
        await client.AddContactsAsync(session.User, session.Token,
            [new UserContact { Name = "Loja", Code = "AB12CD" }, new UserContact { Name = "Casa", Code = "XY34ZW" }]);
        // The code is given in lower case and still renames the "AB12CD" contact.
        await client.RenameContactAsync(session.User, session.Token, "ab12cd", "Loja nova");
        // RemoveContactAsync returns the remaining list, so the rename and the removal can both be
        // checked in one string.
        List<UserContact> contacts = await client.RemoveContactAsync(session.User, session.Token, "XY34ZW");
        Assert.Equal("Loja nova|AB12CD", string.Join(";", contacts.Select(contact => $"{contact.Name}|{contact.Code}")));
        Assert.Single(await client.GetContactsAsync(session.User, session.Token));

        await client.LogoutAsync(session.User, session.Token);
        // After logout the old token is refused with SessionExpired set, not with a generic
        // failure.
        var expired = await Assert.ThrowsAsync<AccountException>(() => client.GetContactsAsync(session.User, session.Token));
        Assert.True(expired.SessionExpired);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var server = new RelayServerFixture("--user", "ana:segredo");
        // Passwords are compared case by case: "Segredo" fails where "segredo" is right, and the
        // refusal has no SessionExpired flag.
        var refused = await Assert.ThrowsAsync<AccountException>(() => CreateClient().LoginAsync("ana", "Segredo"));
        Assert.False(refused.SessionExpired);
        Assert.Equal("O pedido não foi aceite. Tente novamente.", refused.Message);
    }

    [Fact]
    public async Task RestartedServerChangesCertificateAndForgetsTokens()
    {
        using var server = new RelayServerFixture("--user", "ana:segredo");
        AccountClient client = CreateClient();
        AccountSession session = await client.LoginAsync("ana", "segredo");
        string? firstPin = _pin;

        server.Restart();
        // The restarted server has a new certificate, so the next login fails and leaves the
        // stored pin as it was.
        await Assert.ThrowsAsync<CertificateChangedException>(() => client.LoginAsync("ana", "segredo"));
        Assert.Equal(firstPin, _pin);
        // A callback answering false keeps the old pin. True stores the new one. Once the pin
        // matches, the callback is not called at all, because the throwing callback still gives
        // false.
        Assert.False(await client.AcceptCertificateChangeAsync(() => false));
        Assert.Equal(firstPin, _pin);
        Assert.True(await client.AcceptCertificateChangeAsync(() => true));
        Assert.NotEqual(firstPin, _pin);
        Assert.False(await client.AcceptCertificateChangeAsync(() => throw new InvalidOperationException("asked with no change")));
        // The restart also dropped the server's tokens, so the session from before it is expired.
        var expired = await Assert.ThrowsAsync<AccountException>(() => client.GetContactsAsync(session.User, session.Token));
        Assert.True(expired.SessionExpired);
    }

    [Fact]
    public async Task UnreachableServerFailsQuietlyWhereCallersNeedIt()
    {
        // Disposing the fixture before any call leaves nothing listening at its address.
        var server = new RelayServerFixture();
        server.Dispose();
        AccountClient client = CreateClient();

        var failure = await Assert.ThrowsAsync<AccountException>(() => client.LoginAsync("ana", "segredo"));
        Assert.Equal("Não foi possível ligar ao servidor. Verifique a ligação à Internet.", failure.Message);
        // Logout and certificate acceptance end without throwing when the server cannot be
        // reached, and acceptance reports false.
        await client.LogoutAsync("ana", "token");
        Assert.False(await client.AcceptCertificateChangeAsync(() => true));
    }
}
