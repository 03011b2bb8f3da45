/*
 * The Dashboard's "before": a few figures about how busy the PC is at rest, measured once and
 * saved as JSON, so a later measurement can be compared with it.
 */
using System.Text.Json;

namespace Pulse.Core.Monitoring;

/// <summary>How the PC was at one moment. Lower is better in every figure.</summary>
public sealed record SystemSnapshot
{
    /// <summary>Samples averaged for the idle processor load, after one warm-up sample.</summary>
    private const int IdleSamples = 5;
    private static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(600);

    public DateTime CapturedAt { get; init; }

    public int ProcessCount { get; init; }

    public ulong MemoryUsedBytes { get; init; }

    public int EnabledStartupApps { get; init; }

    /// <summary>The processor's load at rest, 0-100; null with no reading.</summary>
    public double? IdleCpuPercent { get; init; }

    /// <summary>How long Windows took to start, in ms; null when unknown.</summary>
    public int? BootMs { get; init; }

    /// <summary>Measures the PC now: the processor over a few seconds, the rest at once. Blocks meanwhile.</summary>
    public static SystemSnapshot Capture(MonitorService monitor, int enabledStartupApps, int? bootMs)
    {
        // The first reading of a rate counter has nothing to compare with, so it is thrown away.
        MonitorSample sample = monitor.Sample();
        var cpu = new List<double>();
        for (int i = 0; i < IdleSamples; i++)
        {
            Thread.Sleep(Gap);
            sample = monitor.Sample();
            if (sample.CpuPercent is { } load) cpu.Add(load);
        }
        return new SystemSnapshot
        {
            CapturedAt = DateTime.Now,
            ProcessCount = monitor.System.CountProcesses(),
            MemoryUsedBytes = sample.MemoryUsedBytes,
            EnabledStartupApps = enabledStartupApps,
            IdleCpuPercent = cpu.Count > 0 ? cpu.Average() : null,
            BootMs = bootMs,
        };
    }

    /// <summary>The snapshot saved at <paramref name="path"/>; null when it is missing or unreadable.</summary>
    public static SystemSnapshot? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<SystemSnapshot>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            if (ex is not FileNotFoundException and not DirectoryNotFoundException) Log.Warn($"The baseline {path} could not be read.", ex);
            return null;
        }
    }

    public void Save(string path) => JsonFile.Save(path, this, JsonFile.Indented);
}
