using Pulse.Core.Accounts;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets a fresh server
    /// with no accounts and an empty folder.
    /// </summary>
    private readonly AccountServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("pulse-account-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every session in a test uses this one path, so a new AccountSession built on it reads back
    /// whatever an earlier session saved.
    /// </summary>
    private string File => Path.Combine(_dir, "account.json");

    private async Task<AccountSession> SignedUp(string email)
    {
        var session = new AccountSession(_server.Address, File);
        var ticket = await session.SignUp(email, "long enough");
        // The code is passed as "123 456" and normalised back, the way a user might type it;
        // Normalize returns null for an invalid code, hence the `!`.
        await session.Confirm(ticket.Ticket, SignupCode.Normalize(ticket.TestCode![..3] + " " + ticket.TestCode[3..])!);
        return session;
    }

    [Fact]
    public async Task SignUpConfirmSignOutAndSignInRaiseChangedEachTime()
    {
        var session = new AccountSession(_server.Address, File);
        int changed = 0;
        session.Changed += () => changed++;

        var ticket = await session.SignUp("ann@example.com", "long enough");
        Assert.Matches("^[0-9]{6}$", ticket.TestCode);
        Assert.Equal("ann@example.com", await session.Confirm(ticket.Ticket, ticket.TestCode!));
        // One raise after the sign-up and confirm together, so the sign-up step on its own does
        // not count as a change.
        Assert.Equal(1, changed);
        // A fresh session on the same file already knows the email, which shows that Confirm saved
        // the account.
        Assert.Equal("ann@example.com", new AccountSession(_server.Address, File).Email);

        session.SignOut();
        Assert.Null(session.Email);
        // SignOut also clears the saved file, so a new session starts signed out.
        Assert.Null(new AccountSession(_server.Address, File).Email);
        Assert.Equal("ann@example.com", await session.SignIn("ann@example.com", "long enough"));
        // Sign-out and sign-in each raise Changed once more: 1 + 1 + 1 = 3.
        Assert.Equal(3, changed);
    }

    [Fact]
    public async Task TheServerRefusesAWrongPasswordACodeAndATakenEmail()
    {
        var session = await SignedUp("bob@example.com");
        // Refusals arrive as AccountException carrying the server's HTTP status: 401 for a wrong
        // password, 400 for a wrong code and 409 for an email already in use.
        Assert.Equal(401, (await Assert.ThrowsAsync<AccountException>(() => session.SignIn("bob@example.com", "not his"))).Status);
        var ticket = await session.SignUp("new@example.com", "long enough");
        // Picks a code that cannot match the real one, whatever the server happened to generate.
        string wrong = ticket.TestCode == "000000" ? "111111" : "000000";
        Assert.Equal(400, (await Assert.ThrowsAsync<AccountException>(() => session.Confirm(ticket.Ticket, wrong))).Status);
        var taken = await Assert.ThrowsAsync<AccountException>(() => session.SignUp("bob@example.com", "long enough"));
        Assert.Equal(409, taken.Status);
        Assert.False(string.IsNullOrWhiteSpace(taken.Message));
        // None of the refused calls changed who is signed in.
        Assert.Equal("bob@example.com", session.Email);

        // A reset request for an unknown email raises nothing; the server only records it in
        // ResetsAsked.
        await session.Forgot("nobody@example.com");
        Assert.Contains("nobody@example.com", _server.ResetsAsked);
    }

    [Fact]
    public async Task InviteGivesAnAbsoluteLinkOnlyWhenSignedIn()
    {
        var session = await SignedUp("cat@example.com");
        var link = await session.Invite();
        Assert.NotNull(link);
        Assert.True(Uri.TryCreate(link.Url, UriKind.Absolute, out var url));
        // The invite URL is absolute and points at the same host and port as the server.
        Assert.Equal(_server.Address.Authority, url.Authority);

        session.SignOut();
        Assert.Null(await session.Invite());
    }

    [Fact]
    public async Task AnUnreachableServerLeavesAStoredProPlanUnconfirmed()
    {
        await SignedUp("eve@example.com");
        _server.SetPro("eve@example.com");
        await new AccountSession(_server.Address, File).Refresh();
        _server.Dispose();

        var session = new AccountSession(_server.Address, File);
        await session.Refresh();
        Assert.Equal("eve@example.com", session.Email);
        // With no server to confirm it, a saved Pro plan is not honoured: IsPro is false and
        // IsProUnconfirmed is true.
        Assert.False(session.IsPro);
        Assert.True(session.IsProUnconfirmed);
        Assert.Null(await session.Invite());
        // Without a reachable server, sign-in fails with the transport's HttpRequestException
        // rather than an AccountException.
        await Assert.ThrowsAsync<HttpRequestException>(() => session.SignIn("eve@example.com", "long enough"));
    }

    [Fact]
    public async Task TheBrowserSignInWaitsForThePageItOpened()
    {
        var session = new AccountSession(_server.Address, File);
        using var browser = new HttpClient();
        // The callback stands in for the browser: it fetches the page URL with an email query and
        // does not wait, and SignInWithBrowser completes only once the server has received that
        // page.
        string account = await session.SignInWithBrowser(
            url => _ = browser.GetStringAsync(url + "?email=fay@example.com"), CancellationToken.None);
        Assert.Equal("fay@example.com", account);
        Assert.Equal("fay@example.com", session.Email);

        using var cancel = new CancellationTokenSource();
        // This time the callback cancels instead of opening the page, so the wait ends in
        // OperationCanceledException or a subtype.
        var waiting = session.SignInWithBrowser(_ => cancel.Cancel(), cancel.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public void ACodeIsSixDigitsAndAPageKeepsTheServersFolder()
    {
        // Normalize drops spaces and a dash; five digits, or a letter among six characters, gives
        // null.
        Assert.Equal("123456", SignupCode.Normalize(" 123-456 "));
        Assert.Null(SignupCode.Normalize("12345"));
        Assert.Null(SignupCode.Normalize("12345a"));
        // Page keeps the server's "/pulse" folder, so "account" resolves to /pulse/account rather
        // than /account.
        Assert.Equal("https://host/pulse/account", PulseServer.Page(new Uri("https://host/pulse"), "account").AbsoluteUri);
    }
}
