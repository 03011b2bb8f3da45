/*
 * Checks the connection diagnosis. PingStats sums up round-trip times, with null standing for a
 * lost reply. ConnectionRun pairs router and internet samples taken over one link.
 * ConnectionVerdict compares a quiet run with an optional run taken during a download and says
 * where lag begins. The last test runs ConnectionTest against the loopback, which it reads as its
 * target from an environment variable.
 */
using System.Net;
using Pulse.Core.Network;

namespace Pulse.Core.Tests;

// The verdicts are compared with L's text, so these do not run while another test switches the language.
[Collection("language")]
public class NetworkTests
{
    /// <summary>
    /// A fixed Wi-Fi link: an 866,000,000 link speed, shown as 866 Mbit/s below, loopback as its
    /// gateway, and 82% signal at 5 GHz.
    /// </summary>
    private static readonly ConnectionLink Wifi = new("Wi-Fi", true, false, 866_000_000, IPAddress.Loopback, new WifiInfo(82, "5 GHz"));

    /// <summary>A run of 40 pairs: the router and internet times repeat, and every lostEvery-th internet reply is lost.</summary>
    private static ConnectionRun Run(double router, double internet, double downMbit = 0, int lostEvery = 0) => ConnectionRun.Of(Wifi,
        [.. Enumerable.Range(0, 40).Select(i => new PingSample(i, router + i % 2, lostEvery > 0 && i % lostEvery == 0 ? null : internet + i % 3))],
        downMbit);

    [Fact]
    public void PingStatsCountLossTheMedianTheSlowMomentsAndJitter()
    {
        // Four of six replies answered. The median of 10, 20, 30 and 40 is 25, Slow equals the
        // highest time, 40, and Jitter is 10, the step between neighbouring answers. Loss is 2 of
        // 6.
        PingStats stats = PingStats.Of([10, null, 20, 30, null, 40]);
        Assert.Equal((4, 25.0, 40.0, 10.0), (stats.Answered, stats.Typical, stats.Slow, stats.Jitter));
        Assert.Equal(100.0 / 3, stats.LossPercent, 6);

        // When every reply is lost, all figures are zero and loss is 100.
        Assert.Equal(new PingStats(0, 0, 0, 0, 100), PingStats.Of([null, null]));
        // A link without a gateway yields no router stats at all.
        Assert.Null(ConnectionRun.Of(Wifi with { Gateway = null }, [new PingSample(0, null, 12)], 0).Router);
        // The link text is built from L templates, with the bit rate shown in whole Mbit/s.
        Assert.Equal(L.F($"Wi-Fi at {"5 GHz"}, signal {82}%, link speed {L.F($"{866:0} Mbit/s")}"), Wifi.Text);
    }

    [Fact]
    public void TheVerdictFindsWhereTheLagStarts()
    {
        // The router answers in 1–2 ms and the internet in 20–22 ms with no loss, which gives the
        // quiet baseline.
        ConnectionRun quiet = Run(1, 20);
        Assert.Equal(L.T("Your connection is fine"), ConnectionVerdict.Of(quiet, null).Title);
        // A second run taken during a 92 Mbit/s download, whose internet times climb to about 140
        // ms, points the verdict at the download.
        Assert.Equal(L.T("Something is downloading"), ConnectionVerdict.Of(quiet, Run(1, 140, downMbit: 92)).Title);
        // A single run that carries download traffic and slow internet times gives the same
        // verdict without a second run.
        Assert.Equal(L.T("Something is downloading"), ConnectionVerdict.Of(Run(1, 120, downMbit: 40), null).Title);
        // A download that does not slow the line leaves the quiet verdict.
        Assert.Equal(L.T("Your connection is fine"), ConnectionVerdict.Of(quiet, Run(1, 22, downMbit: 92)).Title);
        // Router times of about 25 ms put the lag before the router.
        Assert.Equal(L.T("The lag starts in your Wi-Fi"), ConnectionVerdict.Of(Run(25, 45), null).Title);
        // Every tenth internet reply is lost (4 of 40) while the router stays fast, so the lag
        // sits past the router and the verdict suggests two steps.
        ConnectionVerdict lossy = ConnectionVerdict.Of(Run(1, 30, lostEvery: 10), null);
        Assert.Equal(L.T("The lag starts past your router"), lossy.Title);
        Assert.Equal(2, lossy.Steps.Count);
        // With lostEvery at 1, every internet reply is lost.
        Assert.Equal(L.T("The internet does not answer"), ConnectionVerdict.Of(Run(1, 20, lostEvery: 1), null).Title);
        // Having no run at all maps to the shared NoNetwork verdict.
        Assert.Same(ConnectionVerdict.NoNetwork.Title, ConnectionVerdict.Of(null, null).Title);
    }

    [Fact]
    public async Task ATestPingsTheLoopbackTargetInPairsAndStopsWhenCancelled()
    {
        // The target is a process-wide environment variable, set here to loopback so the test
        // needs no outside network.
        Environment.SetEnvironmentVariable(ConnectionTest.TargetSetting, "127.0.0.1");
        var reported = new List<PingSample>();

        // The callback locks the list before adding, which keeps it consistent if samples are
        // reported from more than one thread.
        ConnectionRun? run = await new ConnectionTest().Run(6, s => { lock (reported) reported.Add(s); }, CancellationToken.None);

        Assert.NotNull(run);
        Assert.Equal([0, 1, 2, 3, 4, 5], reported.Select(s => s.Index));
        Assert.Equal(6, run.Internet.Answered);
        // With loopback as the target the gateway is loopback too, so router and internet pings
        // both answer all six times.
        Assert.Equal(6, run.Router?.Answered);
        Assert.Equal(IPAddress.Loopback, run.Link.Gateway);

        // A 600 ms token against a 100-pair run: the run must end by throwing
        // OperationCanceledException or a subtype of it, not by finishing.
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ConnectionTest().Run(100, _ => { }, stop.Token));
    }
}
