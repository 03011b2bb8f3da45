/*
 * What a connection test means in words: where the lag starts (the router or Wi-Fi, the line past
 * it, or a download filling the line) and what to do about it.
 */
namespace Pulse.Core.Network;

/// <summary>The verdict on one or two tests: a title, a sentence and the steps to take.</summary>
public sealed class ConnectionVerdict
{
    /// <summary>Replies slower than this (ms) at the router mean the lag starts at home.</summary>
    private const double SlowRouter = 10;
    /// <summary>Replies slower than this (ms) from the internet host are laggy for games.</summary>
    private const double SlowInternet = 80;
    /// <summary>Jitter above this (ms) on the internet side makes play uneven.</summary>
    private const double Unsteady = 20;
    /// <summary>Losing more than this (percent) makes games stutter.</summary>
    private const double Lossy = 1;
    /// <summary>At this rate (Mbit/s) or more, something is downloading during the test.</summary>
    private const double Downloading = 5;

    private ConnectionVerdict(string title, string detail, params string[] steps)
    {
        Title = title;
        Detail = detail;
        Steps = steps;
    }

    public string Title { get; }

    public string Detail { get; }

    public IReadOnlyList<string> Steps { get; }

    public static ConnectionVerdict NoNetwork => new(
        L.T("No network"),
        L.T("This PC is not connected to a network, so there was nothing to test."),
        L.T("Connect to Wi-Fi or plug in the cable, then test again."));

    /// <summary>
    /// Reads a test with the line as it was (<paramref name="quiet"/>) and, when there is one, a
    /// test while a download ran (<paramref name="busy"/>).
    /// </summary>
    public static ConnectionVerdict Of(ConnectionRun? quiet, ConnectionRun? busy)
    {
        if ((quiet ?? busy) is not { } run) return NoNetwork;
        PingStats net = run.Internet;
        bool routerAnswers = run.Router is { Answered: > 0 };

        if (net.Answered == 0)
        {
            return routerAnswers
                ? new(L.T("The internet does not answer"),
                      L.T("Your router answers, but nothing past it does. The line to your provider is down or the router lost it."),
                      L.T("Restart the router: unplug it for 30 seconds."),
                      L.T("If it stays down, call your provider."))
                : new(L.T("Nothing answers"),
                      L.T("Neither your router nor the internet answered."),
                      L.T("Check that the cable is in or the Wi-Fi is connected."),
                      L.T("Restart the router: unplug it for 30 seconds."));
        }

        // A download that makes the pings wait: seen when it ran during the test, either in the
        // busy test or already in the quiet one.
        if (busy is not null && quiet is not null && busy.DownMbit >= Downloading
            && (Laggy(busy.Internet, Math.Max(2 * quiet.Internet.Typical, quiet.Internet.Typical + 30)) || busy.Internet.LossPercent > quiet.Internet.LossPercent + Lossy))
        {
            return Download(L.F($"While the download ran, a ping took {busy.Internet.Typical:0} ms instead of {quiet.Internet.Typical:0} ms. The line fills up, and a game's data waits behind the download."));
        }
        if (run.DownMbit >= Downloading && (Laggy(net, SlowInternet) || net.LossPercent > Lossy))
        {
            return Download(L.F($"Something on this network was downloading at {run.DownMbit:0} Mbit/s during the test, and the pings waited behind it."));
        }

        if (run.Router is { Answered: > 0 } router && (router.Typical > SlowRouter || router.Jitter > SlowRouter || router.LossPercent > Lossy))
        {
            return run.Link.IsWireless
                ? new(L.T("The lag starts in your Wi-Fi"),
                      L.F($"Even your router takes {router.Typical:0} ms to answer, and {router.LossPercent:0.#}% of pings to it were lost. A cable answers in 1 ms."),
                      L.T("Move closer to the router, or take walls out of the way."),
                      L.T("Use the 5 GHz network if your router has one."),
                      L.T("For games, a cable is best."))
                : new(L.T("The lag starts at your router"),
                      L.F($"Your router takes {router.Typical:0} ms to answer over a cable, where 1 ms is normal."),
                      L.T("Restart the router: unplug it for 30 seconds."),
                      L.T("Try another cable or another port on the router."));
        }

        if (Laggy(net, SlowInternet) || net.LossPercent > Lossy)
        {
            var steps = new List<string> { L.T("Restart the router: unplug it for 30 seconds.") };
            if (run.Link.IsVpn) steps.Add(L.T("Try without the VPN: it sends everything the long way round."));
            steps.Add(L.T("If it stays like this, tell your provider what you see here."));
            return new(L.T("The lag starts past your router"),
                L.F($"Your home network is quick, but a ping to the internet takes {net.Typical:0} ms, changes by {net.Jitter:0} ms, and {net.LossPercent:0.#}% were lost."),
                [.. steps]);
        }

        return new(L.T("Your connection is fine"),
            L.F($"A ping to the internet takes {net.Typical:0} ms, it stays steady, and nothing worth mentioning was lost. If a game still lags, the game's server is the far end."));
    }

    private static bool Laggy(PingStats stats, double slow) => stats.Typical > slow || stats.Jitter > Unsteady;

    private static ConnectionVerdict Download(string detail) => new(
        L.T("Something is downloading"),
        detail,
        L.T("Pause downloads, updates and game launchers while you play."),
        L.T("Or cap their speed in the launcher's settings."),
        L.T("If your router has a setting for smart queueing (QoS or SQM), turn it on."));
}
