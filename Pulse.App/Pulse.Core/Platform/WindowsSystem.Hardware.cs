/*
 * Windows' hardware readings: WMI through System.Management, and the boot time from the
 * Diagnostics-Performance event log.
 */
using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace Pulse.Core.Platform;

public sealed partial class WindowsSystem
{
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> QueryWmi(string scope, string className, params string[] properties)
    {
        // Builds a WQL query for the named properties of the class within the scope, such as
        // root\cimv2. Each row maps each requested name to its value, ignoring case, so "name"
        // finds "Name", and each object is disposed once its values are copied.
        using var searcher = new ManagementObjectSearcher(scope, $"SELECT {string.Join(", ", properties)} FROM {className}");
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        foreach (ManagementBaseObject item in searcher.Get())
        {
            using (item)
            {
                rows.Add(properties.ToDictionary<string, string, object?>(p => p, p => item[p], StringComparer.OrdinalIgnoreCase));
            }
        }
        return rows;
    }

    public int? ReadBootMs()
    {
        // Event 100 is written a few minutes after each start, with the boot's length in BootTime.
        var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[EventID=100]]")
        {
            ReverseDirection = true,
        };
        try
        {
            // ReverseDirection makes the first event read the newest, so a single ReadEvent gives
            // the latest boot; an empty log gives null.
            using var reader = new EventLogReader(query);
            using EventRecord? last = reader.ReadEvent();
            if (last is null) return null;
            using var selector = new EventLogPropertySelector(["Event/EventData/Data[@Name='BootTime']"]);
            IList<object> values = ((EventLogRecord)last).GetPropertyValues(selector);
            return values.Count > 0 && values[0] is { } ms ? Convert.ToInt32(ms, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            // A missing log, or a run without the right to read it, gives null with a warning
            // rather than an exception.
            Log.Warn("The boot time could not be read.", ex);
            return null;
        }
    }
}
