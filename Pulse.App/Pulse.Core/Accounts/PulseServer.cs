/*
 * Where Pulse's account and update server is. The real one is https://getpulse.win/; the setting
 * PULSE_SERVER (an environment variable holding an absolute http or https address) points Pulse at
 * another, such as the stand-in server on 127.0.0.1 for a try of the app.
 */
namespace Pulse.Core.Accounts;

public static class PulseServer
{
    private static readonly Uri Real = new("https://getpulse.win/");

    /// <summary>The server this run talks to: PULSE_SERVER when it holds an address, else the real one.</summary>
    public static Uri Current { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable("PULSE_SERVER"), UriKind.Absolute, out var set)
        && set.Scheme is "http" or "https" ? set : Real;

    /// <summary>
    /// A page or call under <paramref name="server"/>, such as "account". The base counts as a
    /// folder whether or not it ends with a slash, so http://host/pulse keeps its last segment.
    /// </summary>
    public static Uri Page(Uri server, string page)
    {
        var folder = server.AbsoluteUri.EndsWith('/') ? server : new Uri(server.AbsoluteUri + "/");
        return new Uri(folder, page);
    }
}
