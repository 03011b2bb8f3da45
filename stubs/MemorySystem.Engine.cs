/*
 * STAND-IN for the engine's parts of Windows: service start types, power plans with their values,
 * hibernation, displays and restore points, held as plain settable state that the calls change.
 * Used by the tests and tries through MemorySystem; never shipped.
 */
using Pulse.Core.Platform;

namespace Pulse.Stubs;

/// <summary>A power plan: hidden ones (Ultimate Performance until copied) can be duplicated but not picked.</summary>
public sealed class MemoryScheme
{
    public bool Hidden { get; set; }
    public Dictionary<(Guid Subgroup, Guid Setting), (int Ac, int Dc)> Values { get; } = [];
}

/// <summary>A display: settable rate and the rates it offers.</summary>
public sealed class MemoryDisplay(string deviceName, int currentHz, params int[] supportedHz)
{
    public string DeviceName { get; } = deviceName;
    public int CurrentHz { get; set; } = currentHz;
    public List<int> SupportedHz { get; } = [.. supportedHz];
}

public sealed partial class MemorySystem
{
    private readonly object _engineGate = new();

    /// <summary>Installed services and how each starts.</summary>
    public Dictionary<string, ServiceStart> Services { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The three plans a fresh Windows lists, Balanced active, and Ultimate Performance hidden.</summary>
    public Dictionary<Guid, MemoryScheme> Plans { get; } = new()
    {
        [PowerGuids.Balanced] = new(),
        [PowerGuids.HighPerformance] = new(),
        [PowerGuids.PowerSaver] = new(),
        [PowerGuids.Ultimate] = new() { Hidden = true },
    };

    public Guid Active { get; set; } = PowerGuids.Balanced;

    public bool Hibernate { get; set; } = true;

    public List<MemoryDisplay> Screens { get; } = [];

    /// <summary>The descriptions of the restore points made, oldest first.</summary>
    public List<string> RestorePoints { get; } = [];

    /// <summary>When set, restore points fail with this reason (as with System Protection off).</summary>
    public string? RestorePointRefusal { get; set; }

    public ServiceStart? GetServiceStart(string service)
    {
        lock (_engineGate) return Services.TryGetValue(service, out ServiceStart s) ? s : null;
    }

    public void SetServiceStart(string service, ServiceStart start)
    {
        lock (_engineGate)
        {
            if (!Services.ContainsKey(service)) throw new InvalidOperationException($"The service {service} is not installed.");
            Services[service] = start;
        }
    }

    public Guid ActiveScheme { get { lock (_engineGate) return Active; } }

    public void SetActiveScheme(Guid scheme)
    {
        lock (_engineGate) Active = Plans.TryGetValue(scheme, out MemoryScheme? p) && !p.Hidden ? scheme : throw new InvalidOperationException($"No power plan {scheme}.");
    }

    public IReadOnlyList<Guid> Schemes { get { lock (_engineGate) return [.. Plans.Where(p => !p.Value.Hidden).Select(p => p.Key)]; } }

    public void DuplicateScheme(Guid source, Guid copy)
    {
        lock (_engineGate)
        {
            if (!Plans.TryGetValue(source, out MemoryScheme? from)) throw new InvalidOperationException($"No power plan {source}.");
            if (Plans.ContainsKey(copy)) throw new InvalidOperationException($"The power plan {copy} exists.");
            var plan = new MemoryScheme();
            foreach (var v in from.Values) plan.Values[v.Key] = v.Value;
            Plans[copy] = plan;
        }
    }

    public void DeleteScheme(Guid scheme)
    {
        lock (_engineGate)
        {
            if (scheme == Active) throw new InvalidOperationException("The active power plan cannot be deleted.");
            Plans.Remove(scheme);
        }
    }

    public (int Ac, int Dc)? GetPowerValue(Guid scheme, Guid subgroup, Guid setting)
    {
        lock (_engineGate)
            return Plans.TryGetValue(scheme, out MemoryScheme? p) && p.Values.TryGetValue((subgroup, setting), out var v) ? v : null;
    }

    public void SetPowerValue(Guid scheme, Guid subgroup, Guid setting, int ac, int dc)
    {
        lock (_engineGate)
        {
            if (!Plans.TryGetValue(scheme, out MemoryScheme? p)) throw new InvalidOperationException($"No power plan {scheme}.");
            p.Values[(subgroup, setting)] = (ac, dc);
        }
    }

    public bool HibernateEnabled { get { lock (_engineGate) return Hibernate; } }

    public void SetHibernate(bool enabled)
    {
        lock (_engineGate) Hibernate = enabled;
    }

    public IReadOnlyList<DisplayInfo> Displays
    {
        get { lock (_engineGate) return [.. Screens.Select(d => new DisplayInfo(d.DeviceName, d.CurrentHz, [.. d.SupportedHz]))]; }
    }

    public void SetRefreshRate(string device, int hz)
    {
        lock (_engineGate)
        {
            MemoryDisplay d = Screens.FirstOrDefault(s => s.DeviceName.Equals(device, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Display {device} was not found.");
            d.CurrentHz = d.SupportedHz.Contains(hz) ? hz : throw new InvalidOperationException($"{device} does not offer {hz} Hz.");
        }
    }

    public void CreateRestorePoint(string description)
    {
        lock (_engineGate)
        {
            if (RestorePointRefusal is { } why) throw new InvalidOperationException(why);
            RestorePoints.Add(description);
        }
    }
}
