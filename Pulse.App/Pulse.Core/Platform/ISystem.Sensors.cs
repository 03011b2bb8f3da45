/*
 * The live readings part of the platform object: processor and graphics load, the processor's
 * speed limit, memory, power and the number of running programs, as Windows reports them.
 * MonitorService turns these raw figures into what the Dashboard shows.
 */
namespace Pulse.Core.Platform;

public partial interface ISystem
{
    /// <summary>Opens the counters that need two reads to give a rate. The caller disposes them.</summary>
    ICounterSet OpenCounters();

    /// <summary>Physical memory, as GlobalMemoryStatusEx gives it.</summary>
    MemoryStatus ReadMemory();

    /// <summary>The power state, as GetSystemPowerStatus gives it.</summary>
    PowerStatus ReadPower();

    /// <summary>How many processes are running.</summary>
    int CountProcesses();
}

/// <summary>Open performance counters; each Read gives the values since the one before.</summary>
public interface ICounterSet : IDisposable
{
    CounterReading Read();
}

/// <summary>
/// One read of the counters. CpuPercent is "% Processor Utility" (may pass 100 under boost),
/// PerformanceLimitPercent is "% Performance Limit" (100 = not held back), and GpuEngines lists
/// "GPU Engine" instances with their utilization: at least the 3D ones, the only ones MonitorService
/// counts (Windows opens counters for those alone). Null: the counter gave no reading.
/// </summary>
public sealed record CounterReading(double? CpuPercent, double? PerformanceLimitPercent, IReadOnlyList<GpuEngineLoad> GpuEngines);

/// <summary>One GPU engine instance, named as Windows names it ("pid_4_luid_0x0_0x1_phys_0_eng_0_engtype_3D").</summary>
public readonly record struct GpuEngineLoad(string Instance, double Percent)
{
    /// <summary>Whether the instance is a 3D engine, which is what the graphics load adds up.</summary>
    public static bool Is3D(string instance) => instance.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase);
}

public readonly record struct MemoryStatus(ulong TotalBytes, ulong AvailableBytes);

/// <summary>
/// SYSTEM_POWER_STATUS as Windows gives it: AcLineStatus 0 offline, 1 online, 255 unknown;
/// BatteryFlag 128 = no battery, 255 = unknown; BatteryLifePercent 0-100, 255 = unknown.
/// </summary>
public readonly record struct PowerStatus(byte AcLineStatus, byte BatteryFlag, byte BatteryLifePercent);
