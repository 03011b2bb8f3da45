/*
 * What a connection test measured: each pair of pings, the figures over a whole run, and the link
 * the pings went out on.
 */
using System.Net;

namespace Pulse.Core.Network;

/// <summary>One pair of pings: to the router and to the internet host, in ms; null: no reply.</summary>
public sealed record PingSample(int Index, double? RouterMs, double? InternetMs);

/// <summary>One target's pings over a run, in ms.</summary>
/// <param name="Typical">The median reply.</param>
/// <param name="Slow">The 95th percentile: how slow the slow moments are.</param>
/// <param name="Jitter">The mean change from one reply to the next.</param>
/// <param name="LossPercent">Pings with no reply, 0-100.</param>
public sealed record PingStats(int Answered, double Typical, double Slow, double Jitter, double LossPercent)
{
    /// <summary>The figures over the round trips in the order they were sent; a null is a lost ping. With no reply all times are 0.</summary>
    public static PingStats Of(IEnumerable<double?> pings)
    {
        List<double?> all = [.. pings];
        List<double> replies = [.. all.OfType<double>()];
        double loss = all.Count == 0 ? 0 : 100.0 * (all.Count - replies.Count) / all.Count;
        if (replies.Count == 0) return new PingStats(0, 0, 0, 0, loss);

        List<double> sorted = [.. replies.Order()];
        int middle = sorted.Count / 2;
        double median = sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        double slow = sorted[(int)Math.Ceiling(0.95 * sorted.Count) - 1];
        double jitter = replies.Count < 2 ? 0 : replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        return new PingStats(replies.Count, median, slow, jitter, loss);
    }
}

/// <summary>A Wi-Fi connection's signal (0-100) and band ("2.4 GHz", "5 GHz").</summary>
public sealed record WifiInfo(int SignalPercent, string Band);

/// <summary>The network link the test ran on.</summary>
/// <param name="Name">The adapter's name, as Windows names it.</param>
/// <param name="IsVpn">The traffic goes through a VPN tunnel.</param>
/// <param name="SpeedBitsPerSecond">The link's speed as the adapter reports it; 0 when unknown.</param>
/// <param name="Gateway">The router; null when there is none.</param>
/// <param name="Wifi">Signal and band; null on a cable or when Windows does not say.</param>
public sealed record ConnectionLink(string Name, bool IsWireless, bool IsVpn, long SpeedBitsPerSecond, IPAddress? Gateway, WifiInfo? Wifi)
{
    /// <summary>One line about the link: "Wi-Fi at 5 GHz, signal 82%, link speed 866 Mbit/s".</summary>
    public string Text
    {
        get
        {
            string kind = !IsWireless ? L.T("Cable")
                : Wifi is { } wifi ? L.F($"Wi-Fi at {wifi.Band}, signal {wifi.SignalPercent}%")
                : L.T("Wi-Fi");
            string text = SpeedBitsPerSecond > 0 ? L.F($"{kind}, link speed {Speed(SpeedBitsPerSecond)}") : kind;
            return IsVpn ? L.F($"{text}, through a VPN") : text;
        }
    }

    private static string Speed(long bits) =>
        bits < 1_000_000_000 ? L.F($"{bits / 1e6:0} Mbit/s") : L.F($"{bits / 1e9:0.#} Gbit/s");
}

/// <summary>One test: the link, the router's and the internet host's figures, and the download rate meanwhile.</summary>
/// <param name="Router">Null when there is no router to ping.</param>
/// <param name="DownMbit">The mean rate data came in at during the test, in Mbit/s.</param>
public sealed record ConnectionRun(ConnectionLink Link, PingStats? Router, PingStats Internet, double DownMbit)
{
    public static ConnectionRun Of(ConnectionLink link, IReadOnlyList<PingSample> samples, double downMbit) => new(
        link,
        link.Gateway is null ? null : PingStats.Of(samples.Select(s => s.RouterMs)),
        PingStats.Of(samples.Select(s => s.InternetMs)),
        downMbit);
}
