/*
 * Covers sign-in and sign-out: a stored session with connected presence and signaling, errors for
 * empty fields and a wrong password, an unreachable server, and how sign-out appears to contacts
 * and blocks later calls.
 */
namespace Synenor.Desktop.Tests;

public sealed class SignInTests
{
    [Fact]
    public async Task SignInStoresTheSessionAndUser()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");

        Assert.True(ann.Session.IsAuthenticated);
        Assert.Equal("ann", ann.Session.CurrentUser!.Username);
        Assert.Equal("Ann Lee", ann.Session.CurrentUser.DisplayName);
        Assert.True(ann.Presence.IsConnected);
        Assert.True(ann.Signaling.IsConnected);
    }

    [Fact]
    public async Task SignInRefusesEmptyFieldsAndAWrongPassword()
    {
        await using var host = await StubHost.StartAsync();
        // The Account is created directly rather than through the host's sign-in helper. Each
        // failure is therefore read from its own result, and the session must stay
        // unauthenticated.
        var account = new Account();

        Assert.Equal("Enter your email address.", (await account.Authentication.SignInAsync("  ", "x")).ErrorMessage);
        Assert.Equal("Enter your password.", (await account.Authentication.SignInAsync("ann@synenor.test", "")).ErrorMessage);
        var wrong = await account.Authentication.SignInAsync("ann@synenor.test", "not-her-password");
        Assert.False(wrong.Succeeded);
        Assert.Equal("The email address or password is incorrect.", wrong.ErrorMessage);
        Assert.False(account.Session.IsAuthenticated);
    }

    [Fact]
    public async Task SignInReportsAnUnreachableServer()
    {
        // The API address is read from this variable, which is set before the Account is created.
        // The test expects the address to be unreachable, so sign-in must report that and leave no
        // access token.
        Environment.SetEnvironmentVariable("SYNENOR_API_URL", "http://127.0.0.1:9/");
        var account = new Account();

        var result = await account.Authentication.SignInAsync("ann@synenor.test", "ann-password");

        Assert.Equal("Synenor cannot reach the server. Check that the Synenor API is running.", result.ErrorMessage);
        Assert.Null(account.Session.AccessToken);
    }

    [Fact]
    public async Task SignOutClearsTheSessionAndTellsContactsTheAccountIsOffline()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var benId = ben.Id;
        var benOnline = true;
        ann.Presence.PresenceChanged += (_, change) => { if (change.UserProfileId == benId) benOnline = change.IsOnline; };

        // Both connections are stopped before SignOut, and Ann must see Ben go offline. After
        // sign-out, both the contacts call and restarting presence throw
        // InvalidOperationException.
        await Task.WhenAll(ben.Presence.StopAsync(), ben.Signaling.StopAsync());
        ben.Authentication.SignOut();

        await Wait.UntilAsync(() => !benOnline);
        Assert.False(ben.Session.IsAuthenticated);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ben.Contacts.GetContactsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => ben.Presence.StartAsync());
    }
}
