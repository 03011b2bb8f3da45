/*
 * The account Pulse is signed in with, as a client of the account server (see PulseServer).
 * The protocol is JSON over HTTP under the server's api/ folder; every error is a status of 400 or
 * more with {"message": "..."} in English, which is shown translated:
 *   POST api/signin  {email, password}  -> {email, token, plan}      (401: wrong email or password)
 *   POST api/signup  {email, password}  -> {ticket, testCode}        (testCode only from a test server)
 *   POST api/confirm {ticket, code}     -> {email, token, plan}
 *   POST api/forgot  {email}            -> 204, whether or not the account exists
 *   POST api/browser                    -> {id, url}; the url is opened in the browser, then
 *   GET  api/browser/{id}               -> 202 while waiting, {email, token, plan} once signed in
 *   GET  api/me      (Bearer token)     -> {email, plan}             (401: the sign-in is no longer valid)
 *   POST api/invite  (Bearer token)     -> {url, joined}
 * The plan is "free" or "pro". The sign-in (email, token and the last plan the server gave) is kept
 * in account.json under PulsePaths.DataDir. IsPro is only ever what the server confirmed during
 * this run; a stored Pro plan that could not be confirmed shows as IsProUnconfirmed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pulse.Core.Accounts;

public sealed class AccountSession
{
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>How often a browser sign-in asks the server whether it has finished.</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(500);

    private sealed record Stored(string Email, string Token, string? Plan);
    private sealed record Reply(string Email, string? Token, string? Plan);
    private sealed record Started(string Id, string Url);
    private sealed record Link(string Url, int Joined);
    private sealed record Refused(string? Message);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _file;
    private readonly object _gate = new();
    private string? _email;
    private string? _token;
    private bool _pro;
    private bool _storedPro;
    private bool _unconfirmed;

    /// <summary>The session with <paramref name="server"/>, signed in as <paramref name="file"/> (account.json under DataDir when null) remembers.</summary>
    public AccountSession(Uri server, string? file = null)
    {
        Server = server;
        _file = file ?? Path.Combine(PulsePaths.DataDir, "account.json");
        if (JsonFile.Read<Stored>(_file, Json, "The stored sign-in could not be read, so Pulse starts signed out.") is { Email: not null, Token: not null } stored)
        {
            (_email, _token, _storedPro) = (stored.Email, stored.Token, stored.Plan == "pro");
        }
    }

    /// <summary>Raised after every sign-in, sign-out and plan change; may be raised off the UI thread.</summary>
    public event Action? Changed;

    public Uri Server { get; }

    /// <summary>The signed-in email, or null when signed out.</summary>
    public string? Email { get { lock (_gate) return _email; } }

    /// <summary>Whether the server confirmed a Pro plan during this run.</summary>
    public bool IsPro { get { lock (_gate) return _pro; } }

    /// <summary>A Pro plan is on record, but the server could not be reached to confirm it at this start.</summary>
    public bool IsProUnconfirmed { get { lock (_gate) return _unconfirmed; } }

    /// <summary>Signs in; returns the account's email. AccountException 401 for a wrong email or password.</summary>
    public async Task<string> SignIn(string email, string password) =>
        Accept(await Read<Reply>(await Call(HttpMethod.Post, "api/signin", new { email, password }, null, default), default));

    /// <summary>Asks for an account; the server emails a six-digit code that <see cref="Confirm"/> takes with the ticket.</summary>
    public async Task<SignUpTicket> SignUp(string email, string password) =>
        await Read<SignUpTicket>(await Call(HttpMethod.Post, "api/signup", new { email, password }, null, default), default);

    /// <summary>Confirms a sign-up with the emailed code, which signs in; returns the account's email.</summary>
    public async Task<string> Confirm(string ticket, string code) =>
        Accept(await Read<Reply>(await Call(HttpMethod.Post, "api/confirm", new { ticket, code }, null, default), default));

    /// <summary>Asks the server to email a link that sets a new password.</summary>
    public async Task Forgot(string email) =>
        (await Call(HttpMethod.Post, "api/forgot", new { email }, null, default)).Dispose();

    /// <summary>
    /// Signs in through a page in the browser: <paramref name="openUrl"/> opens it, and this waits
    /// until the server says that page signed somebody in. Returns the account's email.
    /// </summary>
    public async Task<string> SignInWithBrowser(Action<string> openUrl, CancellationToken cancel)
    {
        var started = await Read<Started>(await Call(HttpMethod.Post, "api/browser", null, null, cancel), cancel);
        openUrl(PulseServer.Page(Server, started.Url).AbsoluteUri);
        while (true)
        {
            await Task.Delay(PollEvery, cancel);
            using var answer = await Call(HttpMethod.Get, "api/browser/" + Uri.EscapeDataString(started.Id), null, null, cancel);
            if (answer.StatusCode != HttpStatusCode.Accepted) return Accept(await Read<Reply>(answer, cancel));
        }
    }

    /// <summary>Forgets the sign-in on this PC.</summary>
    public void SignOut()
    {
        lock (_gate) (_email, _token, _pro, _storedPro, _unconfirmed) = (null, null, false, false, false);
        try { File.Delete(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("The stored sign-in could not be removed.", ex); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Asks the server for the plan of the stored sign-in; called at start. When the server cannot
    /// be reached, a stored Pro plan becomes unconfirmed; when it says the sign-in is no longer
    /// valid, this signs out.
    /// </summary>
    public async Task Refresh(CancellationToken cancel = default)
    {
        string? token = _token;
        if (token is null) return;
        try
        {
            var me = await Read<Reply>(await Call(HttpMethod.Get, "api/me", null, token, cancel), cancel);
            if (_token == token) Accept(me with { Token = token });
        }
        catch (AccountException ex) when (ex.Status == 401)
        {
            if (_token == token) SignOut();
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            Log.Warn("The plan could not be confirmed.", ex);
            lock (_gate) _unconfirmed = _storedPro && _token == token;
            Changed?.Invoke();
        }
    }

    /// <summary>Somebody's invitation link; null when signed out or when there is none just now. Never throws.</summary>
    public async Task<Invitation?> Invite()
    {
        string? token = _token;
        if (token is null) return null;
        try
        {
            var link = await Read<Link>(await Call(HttpMethod.Post, "api/invite", null, token, default), default);
            return new Invitation(PulseServer.Page(Server, link.Url).AbsoluteUri, link.Joined);
        }
        catch (Exception ex)
        {
            Log.Warn("There is no invitation link just now.", ex);
            return null;
        }
    }

    /// <summary>Takes a sign-in the server gave: keeps it, on disk too, and tells the listeners.</summary>
    private string Accept(Reply reply)
    {
        bool pro = reply.Plan == "pro";
        lock (_gate) (_email, _token, _pro, _storedPro, _unconfirmed) = (reply.Email, reply.Token, pro, pro, false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Stored(reply.Email, reply.Token!, reply.Plan), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("The sign-in could not be kept on this PC.", ex);
        }

        Changed?.Invoke();
        return reply.Email;
    }

    /// <summary>Sends one call; a status of 400 or more becomes an AccountException with the server's words.</summary>
    private async Task<HttpResponseMessage> Call(HttpMethod method, string path, object? body, string? token, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, PulseServer.Page(Server, path));
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        request.Headers.AcceptLanguage.ParseAdd(L.Language);
        var response = await _http.SendAsync(request, cancel);
        if ((int)response.StatusCode < 400) return response;

        using (response)
        {
            string? said = null;
            try { said = (await response.Content.ReadFromJsonAsync<Refused>(Json, cancel))?.Message; }
            catch (JsonException) { }
            throw new AccountException((int)response.StatusCode,
                L.T(string.IsNullOrWhiteSpace(said) ? "The server did not accept this. Try again later." : said));
        }
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken cancel)
    {
        using (response)
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancel)
                ?? throw new InvalidDataException("The server's answer was empty.");
        }
    }
}
