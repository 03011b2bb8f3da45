/*
 * Reading WMI rows as the platform object returns them: the values come typed as WMI types them
 * (strings, unsigned numbers, arrays, DMTF date strings), and may be missing.
 */
using System.Globalization;
using Pulse.Core.Platform;

namespace Pulse.Core.Hardware;

internal static class Wmi
{
    public const string Cimv2 = @"root\cimv2";
    public const string Storage = @"root\Microsoft\Windows\Storage";
    public const string Root = @"root\wmi";

    /// <summary>Chassis types of a portable PC: portable, laptop, notebook, hand held, sub notebook, ... tablet, convertible, detachable.</summary>
    private static readonly HashSet<long> PortableChassis = [8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32];

    public static string Text(this IReadOnlyDictionary<string, object?> row, string name) =>
        Convert.ToString(row.GetValueOrDefault(name), CultureInfo.InvariantCulture)?.Trim() ?? "";

    public static long? Number(this IReadOnlyDictionary<string, object?> row, string name) =>
        row.GetValueOrDefault(name) is { } value and not string { Length: 0 } ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : null;

    /// <summary>A DMTF date ("20240131000000.000000-000"); null when missing or not a date.</summary>
    public static DateTime? Date(this IReadOnlyDictionary<string, object?> row, string name) =>
        row.Text(name) is { Length: >= 14 } text && DateTime.TryParseExact(text[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
            ? date
            : null;

    public static IEnumerable<long> Numbers(this IReadOnlyDictionary<string, object?> row, string name) =>
        row.GetValueOrDefault(name) is System.Collections.IEnumerable items and not string
            ? items.Cast<object>().Select(i => Convert.ToInt64(i, CultureInfo.InvariantCulture))
            : [];

    /// <summary>A portable PC: its enclosure says so, or WMI calls it mobile.</summary>
    public static bool IsLaptop(ISystem system) =>
        system.QueryWmi(Cimv2, "Win32_SystemEnclosure", "ChassisTypes").Any(r => r.Numbers("ChassisTypes").Any(PortableChassis.Contains))
        || system.QueryWmi(Cimv2, "Win32_ComputerSystem", "PCSystemType").Any(r => r.Number("PCSystemType") == 2);

    /// <summary>The graphics adapters that are hardware: software adapters (ROOT\, SWD\) are left out.</summary>
    public static IEnumerable<IReadOnlyDictionary<string, object?>> Adapters(ISystem system) =>
        system.QueryWmi(Cimv2, "Win32_VideoController", "Name", "AdapterCompatibility", "PNPDeviceID", "DriverVersion", "DriverDate", "CurrentHorizontalResolution")
            .Where(r => !r.Text("PNPDeviceID").StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
                        && !r.Text("PNPDeviceID").StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase));
}
