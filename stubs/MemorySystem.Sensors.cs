/*
 * STAND-IN for Windows' live readings (performance counters, memory and power status, the process
 * list): plain settable figures that MonitorService reads as it would read Windows. Used by the
 * tests and tries; never shipped.
 */
using Pulse.Core.Platform;

namespace Pulse.Stubs;

public sealed partial class MemorySystem
{
    /// <summary>"% Processor Utility"; null: no counter.</summary>
    public double? CpuUtility { get; set; }

    /// <summary>"% Performance Limit"; 100 = not held back, null: no counter.</summary>
    public double? PerformanceLimit { get; set; } = 100;

    /// <summary>The "GPU Engine" instances and their utilization.</summary>
    public List<GpuEngineLoad> GpuEngines { get; } = [];

    public MemoryStatus Memory { get; set; } = new(16UL << 30, 8UL << 30);

    /// <summary>Plugged in, with no battery (a desktop).</summary>
    public PowerStatus Power { get; set; } = new(1, 128, 255);

    public int ProcessCount { get; set; } = 120;

    /// <summary>How many counter sets are open now.</summary>
    public int OpenCounterSets { get; private set; }

    public ICounterSet OpenCounters()
    {
        OpenCounterSets++;
        return new Counters(this);
    }

    public MemoryStatus ReadMemory() => Memory;

    public PowerStatus ReadPower() => Power;

    public int CountProcesses() => ProcessCount;

    private sealed class Counters(MemorySystem system) : ICounterSet
    {
        private bool _closed;

        public CounterReading Read()
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            return new CounterReading(system.CpuUtility, system.PerformanceLimit, [.. system.GpuEngines]);
        }

        public void Dispose()
        {
            if (!_closed) system.OpenCounterSets--;
            _closed = true;
        }
    }
}
