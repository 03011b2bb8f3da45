/*
 * STAND-IN for WMI and the boot-time event log: an in-memory set of WMI classes whose instances
 * a test adds, answered as WMI answers a SELECT of named properties. Used by the tests and tries;
 * never shipped.
 */
using Pulse.Core.Platform;

namespace Pulse.Stubs;

public sealed partial class MemorySystem
{
    private readonly Dictionary<string, List<Dictionary<string, object?>>> _wmi = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The length of the last start of Windows in ms; null: no event.</summary>
    public int? BootMs { get; set; }

    /// <summary>WMI classes that fail to read, as "scope:class".</summary>
    public HashSet<string> FailingWmi { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds an instance of a WMI class, with its properties as WMI types them.</summary>
    public void AddWmi(string scope, string className, Dictionary<string, object?> properties) =>
        Rows(scope, className).Add(new Dictionary<string, object?>(properties, StringComparer.OrdinalIgnoreCase));

    /// <summary>Drops every instance of a WMI class.</summary>
    public void ClearWmi(string scope, string className) => Rows(scope, className).Clear();

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> QueryWmi(string scope, string className, params string[] properties)
    {
        if (FailingWmi.Contains(scope + ":" + className)) throw new InvalidOperationException($"{className} could not be read.");
        return [.. Rows(scope, className).Select(row => (IReadOnlyDictionary<string, object?>)properties.ToDictionary(
            p => p, p => row.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase))];
    }

    public int? ReadBootMs() => BootMs;

    private List<Dictionary<string, object?>> Rows(string scope, string className)
    {
        string key = scope + ":" + className;
        return _wmi.TryGetValue(key, out var rows) ? rows : _wmi[key] = [];
    }
}
