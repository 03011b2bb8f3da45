/*
 * STAND-IN for Pulse's account server: a sign-in and billing stand-in, on 127.0.0.1 only. It speaks
 * the protocol AccountSession describes, keeps its accounts in memory, and "emails" nothing: a
 * sign-up's code comes back in the answer as testCode. Every account's plan is Free; only a test's
 * own call to SetPro makes one Pro. The update feed is in AccountServer.Updates.cs. Started
 * in-process by the tests and alone by stubs/Program.cs for a try of the app; never shipped.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pulse.Stubs;

public sealed partial class AccountServer : IDisposable
{
    private sealed class Account(string password)
    {
        public string Password = password;
        public bool Pro;
        public string Invite = Token(6);
        public int Joined;
    }

    private sealed record Pending(string Email, string Password, string Code);

    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _pending = [];
    private readonly Dictionary<string, string> _tokens = [];
    /// <summary>Browser sign-ins by id: null while waiting, the email once the page signed somebody in.</summary>
    private readonly Dictionary<string, string?> _browser = [];

    /// <summary>Starts listening on 127.0.0.1, on <paramref name="port"/> or on a free port when 0.</summary>
    public AccountServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.AbsoluteUri);
        _listener.Start();
        _ = Serve();
    }

    public Uri Address { get; }

    /// <summary>The emails a password reset was asked for.</summary>
    public List<string> ResetsAsked { get; } = [];

    /// <summary>For a test only: gives the account the Pro plan (or takes it away).</summary>
    public void SetPro(string email, bool pro = true)
    {
        lock (_gate) _accounts[email].Pro = pro;
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            string path = request.Url!.AbsolutePath.Trim('/');
            JsonElement body = request.HasEntityBody
                ? await JsonSerializer.DeserializeAsync<JsonElement>(request.InputStream)
                : default;
            string? bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth[7..] : null;
            var (status, answer) = Route(request.HttpMethod, path, body, bearer, request.QueryString["email"]);
            response.StatusCode = status;
            byte[] bytes = answer switch
            {
                null => [],
                byte[] raw => raw,
                string page => Encoding.UTF8.GetBytes(page),
                _ => JsonSerializer.SerializeToUtf8Bytes(answer, Json),
            };
            response.ContentType = answer switch { byte[] => "application/octet-stream", string => "text/html; charset=utf-8", _ => "application/json" };
            await response.OutputStream.WriteAsync(bytes);
        }
        catch (Exception ex)
        {
            try { response.StatusCode = 500; } catch (InvalidOperationException) { }
            Console.Error.WriteLine(ex);
        }
        finally
        {
            response.Close();
        }
    }

    private (int, object?) Route(string method, string path, JsonElement body, string? bearer, string? email)
    {
        string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        string[] part = path.Split('/');
        lock (_gate)
        {
            string? me = bearer is not null && _tokens.TryGetValue(bearer, out var owner) ? owner : null;
            switch (method, part)
            {
                case ("POST", ["api", "signin"]):
                    return _accounts.TryGetValue(Field("email"), out var account) && account.Password == Field("password")
                        ? (200, SignedIn(Field("email")))
                        : Refuse(401, "That email and password do not match an account.");
                case ("POST", ["api", "signup"]):
                    if (_accounts.ContainsKey(Field("email"))) return Refuse(409, "There is already an account with this email. Sign in instead.");
                    string ticket = Token(16), code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    _pending[ticket] = new Pending(Field("email"), Field("password"), code);
                    return (200, new { ticket, testCode = code });
                case ("POST", ["api", "confirm"]):
                    if (!_pending.TryGetValue(Field("ticket"), out var pending)) return Refuse(404, "This code has expired. Ask for a new one.");
                    if (pending.Code != Field("code")) return Refuse(400, "That code is not right. Check the email and try again.");
                    _pending.Remove(Field("ticket"));
                    _accounts.TryAdd(pending.Email, new Account(pending.Password));
                    return (200, SignedIn(pending.Email));
                case ("POST", ["api", "forgot"]):
                    ResetsAsked.Add(Field("email"));
                    return (204, null);
                case ("POST", ["api", "browser"]):
                    string id = Token(16);
                    _browser[id] = null;
                    return (200, new { id, url = "browser/" + id });
                case ("GET", ["api", "browser", var waiting]):
                    if (!_browser.TryGetValue(waiting, out var done)) return Refuse(404, "This sign-in has expired. Try again.");
                    if (done is null) return (202, new { });
                    _browser.Remove(waiting);
                    return (200, SignedIn(done));
                case ("GET", ["browser", var opened]) when _browser.ContainsKey(opened):
                    // The page a browser opens: it signs in as ?email=..., or as a made-up address.
                    string who = string.IsNullOrWhiteSpace(email) ? "browser@example.com" : email;
                    _accounts.TryAdd(who, new Account(Token(16)));
                    _browser[opened] = who;
                    return (200, Page($"Signed in as {WebUtility.HtmlEncode(who)}. You can go back to Pulse."));
                case ("GET", ["api", "me"]):
                    return me is null ? Refuse(401, "Sign in again.") : (200, new { email = me, plan = Plan(me) });
                case ("POST", ["api", "invite"]):
                    return me is null ? Refuse(401, "Sign in again.") : (200, new { url = "i/" + _accounts[me].Invite, joined = _accounts[me].Joined });
                case ("GET", ["i", var invite]):
                    if (_accounts.Values.FirstOrDefault(a => a.Invite == invite) is not { } inviter) return (404, Page("There is no such invitation."));
                    inviter.Joined++;
                    return (200, Page("You were invited to Pulse."));
                case ("GET", ["account" or "discord"]):
                    return (200, Page($"The stand-in server's {path} page."));
                case ("GET", ["update", ..]):
                    return Feed(path);
                default:
                    return Refuse(404, "There is nothing here.");
            }
        }
    }

    private object SignedIn(string email)
    {
        string token = Token(24);
        _tokens[token] = email;
        return new { email, token, plan = Plan(email) };
    }

    private string Plan(string email) => _accounts[email].Pro ? "pro" : "free";

    private static (int, object?) Refuse(int status, string message) => (status, new { message });

    private static string Page(string text) =>
        $"<!doctype html><meta charset=\"utf-8\"><title>Pulse stand-in</title><p>{text}</p><p>This is a stand-in server.</p>";

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
