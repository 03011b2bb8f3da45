/*
 * Live readings for the Dashboard: one MonitorSample per call, from the platform's counters,
 * memory and power status. The counters open on the first sample and close on Dispose.
 */
using System.Runtime.Versioning;
using Pulse.Core.Platform;

namespace Pulse.Core.Monitoring;

/// <summary>What the PC is doing now.</summary>
/// <param name="IsThrottling">The processor is held below its speed by heat or a power limit.</param>
/// <param name="CpuPercent">Processor load 0-100; null: no reading.</param>
/// <param name="GpuPercent">3D load of the busiest graphics adapter 0-100; null: no reading.</param>
/// <param name="BatteryPercent">Charge 0-100; null: no battery.</param>
/// <param name="OnAcPower">Plugged in; null: unknown.</param>
/// <param name="CpuLimitPercent">The share of full speed the processor may use; set whenever IsThrottling is.</param>
public sealed record MonitorSample(
    bool IsThrottling,
    double? CpuPercent,
    double? GpuPercent,
    ulong MemoryUsedBytes,
    ulong MemoryTotalBytes,
    int? BatteryPercent,
    bool? OnAcPower,
    double? CpuLimitPercent);

/// <summary>Samples the PC's load. One Sample at a time; Dispose closes the counters.</summary>
public sealed class MonitorService : IDisposable
{
    /// <summary>A limit under this is throttling: a few percent below full is normal boost play.</summary>
    private const double ThrottleBelow = 95;

    private readonly ISystem _system;
    private ICounterSet? _counters;
    private bool _disposed;

    [SupportedOSPlatform("windows")]
    public MonitorService() : this(new WindowsSystem())
    {
    }

    public MonitorService(ISystem system) => _system = system;

    public ISystem System => _system;

    public MonitorSample Sample()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        CounterReading counters = (_counters ??= _system.OpenCounters()).Read();
        MemoryStatus memory = _system.ReadMemory();
        PowerStatus power = _system.ReadPower();

        double? limit = counters.PerformanceLimitPercent is { } l ? Math.Clamp(l, 0, 100) : null;
        bool hasBattery = (power.BatteryFlag & 128) == 0 && power.BatteryFlag != 255 && power.BatteryLifePercent <= 100;
        return new MonitorSample(
            limit < ThrottleBelow,
            counters.CpuPercent is { } cpu ? Math.Clamp(cpu, 0, 100) : null,
            GpuLoad(counters.GpuEngines),
            memory.TotalBytes - Math.Min(memory.AvailableBytes, memory.TotalBytes),
            memory.TotalBytes,
            hasBattery ? power.BatteryLifePercent : null,
            power.AcLineStatus switch { 0 => false, 1 => true, _ => null },
            limit);
    }

    /// <summary>
    /// The 3D engines' utilization added up per adapter (the "luid_..." part of each instance name),
    /// and the busiest adapter's total; null when no 3D engine reports.
    /// </summary>
    private static double? GpuLoad(IReadOnlyList<GpuEngineLoad> engines)
    {
        var perAdapter = engines
            .Where(e => GpuEngineLoad.Is3D(e.Instance))
            .GroupBy(e => Adapter(e.Instance), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Sum(e => e.Percent))
            .ToList();
        return perAdapter.Count == 0 ? null : Math.Clamp(perAdapter.Max(), 0, 100);
    }

    /// <summary>"pid_4_luid_0x0_0x1_phys_0_eng_0_engtype_3D" → "luid_0x0_0x1".</summary>
    private static string Adapter(string instance)
    {
        int start = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        int end = instance.IndexOf("_phys", start, StringComparison.OrdinalIgnoreCase);
        return end < 0 ? instance[start..] : instance[start..end];
    }

    public void Dispose()
    {
        _disposed = true;
        _counters?.Dispose();
        _counters = null;
    }
}
