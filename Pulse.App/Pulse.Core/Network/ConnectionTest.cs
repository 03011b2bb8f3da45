/*
 * The lag test: pings the router and an internet host side by side, about four pairs a second,
 * and counts what comes in meanwhile. The setting PULSE_PING_TARGET (an environment variable)
 * points both pings at one address instead, such as 127.0.0.1 for the tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pulse.Core.Network;

public sealed class ConnectionTest
{
    /// <summary>The environment variable that points the router and internet pings at one address.</summary>
    public const string TargetSetting = "PULSE_PING_TARGET";

    /// <summary>The internet host: a public resolver that answers pings from anywhere.</summary>
    private static readonly IPAddress InternetHost = IPAddress.Parse("1.1.1.1");

    private static readonly TimeSpan Pace = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Sends <paramref name="pairs"/> pairs of pings and reports each as it completes (on any
    /// thread). Null when there is no network; cancelling throws OperationCanceledException.
    /// </summary>
    public async Task<ConnectionRun?> Run(int pairs, Action<PingSample> report, CancellationToken ct)
    {
        IPAddress? target = Environment.GetEnvironmentVariable(TargetSetting) is { Length: > 0 } set ? IPAddress.Parse(set) : null;
        if (FindLink(target) is not (var nic, var gateway)) return null;

        IPAddress? router = target ?? gateway;
        bool wireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        var link = new ConnectionLink(
            nic.Name,
            wireless,
            nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel,
            Math.Max(0, nic.Speed),
            router,
            wireless && OperatingSystem.IsWindows() ? WlanApi.Read(nic.Id) : null);

        long before = Received(nic);
        var clock = Stopwatch.StartNew();
        var samples = new List<PingSample>(pairs);
        using Ping routerPing = new(), internetPing = new();
        for (int i = 0; i < pairs; i++)
        {
            ct.ThrowIfCancellationRequested();
            Task<double?> toRouter = router is null ? Task.FromResult<double?>(null) : Send(routerPing, router, ct);
            Task<double?> toInternet = Send(internetPing, target ?? InternetHost, ct);
            var sample = new PingSample(i, await toRouter, await toInternet);
            samples.Add(sample);
            report(sample);

            TimeSpan wait = Pace * (i + 1) - clock.Elapsed;
            if (i < pairs - 1 && wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        }

        double downMbit = Math.Max(0, Received(nic) - before) * 8 / 1e6 / clock.Elapsed.TotalSeconds;
        return ConnectionRun.Of(link, samples, downMbit);
    }

    /// <summary>
    /// The adapter with a default gateway, and that gateway. With no such adapter, a loopback
    /// target (the tests' setting) runs on the loopback adapter; otherwise there is no network.
    /// </summary>
    private static (NetworkInterface Nic, IPAddress? Gateway)? FindLink(IPAddress? target)
    {
        NetworkInterface[] up = [.. NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)];
        foreach (NetworkInterface nic in up.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            IPAddress? gateway = nic.GetIPProperties().GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is not null) return (nic, gateway);
        }
        NetworkInterface? loopback = up.FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        return target is not null && IPAddress.IsLoopback(target) && loopback is not null ? (loopback, null) : null;
    }

    private static async Task<double?> Send(Ping ping, IPAddress address, CancellationToken ct)
    {
        try
        {
            PingReply reply = await ping.SendPingAsync(address, Timeout, null, null, ct);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException)
        {
            // The network went away under the ping: a lost reply.
            return null;
        }
    }

    private static long Received(NetworkInterface nic) => nic.GetIPStatistics().BytesReceived;
}
