/*
 * Windows' live readings: performance counters (processor utility and limit, GPU engines),
 * GlobalMemoryStatusEx, GetSystemPowerStatus and the process list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    /// <summary>
    /// Each call gives a fresh set with nothing opened yet; its counters open on its first Read and
    /// stay open until the set is disposed.
    /// </summary>
    public ICounterSet OpenCounters() => new WindowsCounters();

    public MemoryStatus ReadMemory()
    {
        // GlobalMemoryStatusEx needs Length set to the struct's own size before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // SetLastError = true keeps the call's error code, which the parameterless Win32Exception
        // picks up as its message.
        if (!GlobalMemoryStatusEx(ref status)) throw new System.ComponentModel.Win32Exception();
        return new MemoryStatus(status.TotalPhys, status.AvailPhys);
    }

    public PowerStatus ReadPower()
    {
        if (!GetSystemPowerStatus(out SystemPowerStatus s)) throw new System.ComponentModel.Win32Exception();
        // Only three of the fields go into PowerStatus, as the raw bytes Windows gave, with no
        // translation here.
        return new PowerStatus(s.AcLineStatus, s.BatteryFlag, s.BatteryLifePercent);
    }

    public int CountProcesses()
    {
        // The count comes from the array's length, so disposing each Process (which frees its
        // handle) right away does not change it.
        Process[] all = Process.GetProcesses();
        foreach (Process p in all) p.Dispose();
        return all.Length;
    }

    /// <summary>
    /// Marshalling is by position, so the field order and sizes must stay exactly as Windows lays
    /// out the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>
    /// Four bytes then two uints, in Windows' order; reordering them would shift every field read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}

/// <summary>The processor counters, and one counter per 3D GPU engine instance, kept while they exist.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsCounters : ICounterSet
{
    /// <summary>
    /// Stays null when the counter could not be opened, and Next then reads it as null on every
    /// call.
    /// </summary>
    private PerformanceCounter? _cpu, _limit;
    /// <summary>
    /// Keyed by instance name and kept between reads, because a rate counter's NextValue measures
    /// from its previous sample and gives 0 on its first call.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter> _engines = [];
    private bool _opened;

    public CounterReading Read()
    {
        if (!_opened)
        {
            // Set before opening, so a counter that fails to open is logged once and not tried
            // again on later reads.
            _opened = true;
            _cpu = Open("Processor Information", "% Processor Utility", "_Total");
            _limit = Open("Processor Information", "% Performance Limit", "_Total");
        }
        return new CounterReading(Next(_cpu), Next(_limit), Engines());
    }

    private static PerformanceCounter? Open(string category, string counter, string instance)
    {
        try
        {
            return new PerformanceCounter(category, counter, instance, readOnly: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Log.Warn($"Counter {category}\\{counter} is not there.", ex);
            return null;
        }
    }

    private static double? Next(PerformanceCounter? counter)
    {
        try
        {
            return counter?.NextValue();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private List<GpuEngineLoad> Engines()
    {
        string[] names;
        try
        {
            // Only the 3D engines count; each counter's read fetches the whole category again, every second.
            names = [.. new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(GpuEngineLoad.Is3D)];
        }
        catch (InvalidOperationException)
        {
            // With no GPU Engine category the result is empty and the counters already held are
            // left as they are.
            return [];
        }
        // Instances come and go with the processes that use the GPU: keep the ones still there.
        foreach (string gone in _engines.Keys.Except(names).ToList())
        {
            _engines[gone].Dispose();
            _engines.Remove(gone);
        }
        var loads = new List<GpuEngineLoad>();
        foreach (string name in names)
        {
            if (!_engines.TryGetValue(name, out PerformanceCounter? counter))
            {
                // A new instance's first value is 0; its real load shows from the next read on.
                counter = _engines[name] = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, readOnly: true);
            }
            // A reading that failed is left out of the list, but its counter stays for the next
            // read.
            if (Next(counter) is { } value) loads.Add(new GpuEngineLoad(name, value));
        }
        return loads;
    }

    public void Dispose()
    {
        _cpu?.Dispose();
        _limit?.Dispose();
        foreach (PerformanceCounter c in _engines.Values) c.Dispose();
        _engines.Clear();
    }
}
