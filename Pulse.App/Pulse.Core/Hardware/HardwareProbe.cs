/*
 * Reads what the PC is made of through the platform object: WMI for the machine, processor,
 * graphics, memory, drives and battery, and the boot-time event. Slow (a second or two on
 * Windows), so it runs once, off the UI thread.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Pulse.Core.Platform;

namespace Pulse.Core.Hardware;

public static class HardwareProbe
{
    /// <summary>Intel graphics cards (Arc A770, B580); other Intel graphics sit in the processor.</summary>
    private static readonly Regex IntelCard = new(@"\bArc\b(\(TM\))?\s+[AB]\d", RegexOptions.IgnoreCase);

    /// <summary>AMD graphics cards (RX 7800, Radeon Pro, FirePro, R9 390); the rest sit in the processor.</summary>
    private static readonly Regex AmdCard = new(@"\bRX\b|\bPro\b|FirePro|\bR[579]\s", RegexOptions.IgnoreCase);

    [SupportedOSPlatform("windows")]
    public static HardwareSnapshot Collect() => Collect(new WindowsSystem());

    /// <summary>Reads the hardware. Throws when WMI does not answer; only the battery's capacities and the boot time may be missing.</summary>
    public static HardwareSnapshot Collect(ISystem system)
    {
        var computer = system.QueryWmi(Wmi.Cimv2, "Win32_ComputerSystem", "Manufacturer", "Model", "TotalPhysicalMemory").FirstOrDefault();
        var os = system.QueryWmi(Wmi.Cimv2, "Win32_OperatingSystem", "Caption", "SystemDrive").FirstOrDefault();
        string systemDrive = os?.Text("SystemDrive") is { Length: > 0 } drive ? drive : "C:";

        return new HardwareSnapshot(
            computer?.Text("Manufacturer") ?? "",
            computer?.Text("Model") ?? "",
            system.QueryWmi(Wmi.Cimv2, "Win32_Processor", "Name").Select(r => r.Text("Name")).FirstOrDefault() ?? "",
            [.. Wmi.Adapters(system).Select(Gpu)],
            os?.Text("Caption") ?? "",
            Battery(system),
            system.ReadBootMs(),
            Wmi.IsLaptop(system),
            (ulong)(computer?.Number("TotalPhysicalMemory") ?? 0),
            [.. system.QueryWmi(Wmi.Cimv2, "Win32_PhysicalMemory", "Capacity", "Speed", "ConfiguredClockSpeed", "DeviceLocator")
                .Select(r => new MemoryModule((ulong)(r.Number("Capacity") ?? 0), Mts(r.Number("Speed")), Mts(r.Number("ConfiguredClockSpeed")), r.Text("DeviceLocator")))],
            systemDrive,
            system.QueryWmi(Wmi.Cimv2, "Win32_LogicalDisk", "DeviceID", "FreeSpace", "Size")
                .Where(r => r.Text("DeviceID").Equals(systemDrive, StringComparison.OrdinalIgnoreCase) && r.Number("Size") > 0)
                .Select(r => new DriveSpace(r.Number("FreeSpace") ?? 0, r.Number("Size") ?? 0))
                .FirstOrDefault(),
            Disks(system, systemDrive));
    }

    private static int? Mts(long? speed) => speed > 0 ? (int)speed : null;

    private static GpuInfo Gpu(IReadOnlyDictionary<string, object?> row)
    {
        string name = row.Text("Name");
        string maker = row.Text("AdapterCompatibility") + " " + name;
        bool integrated =
            maker.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? !IntelCard.IsMatch(name)
            : maker.Contains("AMD", StringComparison.OrdinalIgnoreCase) || maker.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ? !AmdCard.IsMatch(name)
            : maker.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase);
        return new GpuInfo(
            name,
            integrated,
            name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase),
            row.Text("DriverVersion"),
            row.Date("DriverDate"),
            row.Number("CurrentHorizontalResolution") > 0);
    }

    /// <summary>Null without a battery. The capacities live in root\wmi, which some batteries do not fill: then the health is unknown.</summary>
    private static BatteryInfo? Battery(ISystem system)
    {
        if (system.QueryWmi(Wmi.Cimv2, "Win32_Battery", "DeviceID").Count == 0) return null;
        try
        {
            long design = system.QueryWmi(Wmi.Root, "BatteryStaticData", "DesignedCapacity").Sum(r => r.Number("DesignedCapacity") ?? 0);
            long full = system.QueryWmi(Wmi.Root, "BatteryFullChargedCapacity", "FullChargedCapacity").Sum(r => r.Number("FullChargedCapacity") ?? 0);
            return new BatteryInfo(design > 0 && full > 0 ? (int)Math.Round(100.0 * full / design) : null);
        }
        catch (Exception ex)
        {
            Log.Warn("The battery's capacity could not be read.", ex);
            return new BatteryInfo(null);
        }
    }

    /// <summary>
    /// The physical disks, each marked when the system drive's partition lies on it
    /// (MSFT_Partition.DiskNumber = MSFT_PhysicalDisk.DeviceId).
    /// </summary>
    private static List<DiskInfo> Disks(ISystem system, string systemDrive)
    {
        var windowsDisks = system.QueryWmi(Wmi.Storage, "MSFT_Partition", "DriveLetter", "DiskNumber")
            .Where(r => r.Text("DriveLetter").Equals(systemDrive.TrimEnd(':'), StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Text("DiskNumber"))
            .ToHashSet();
        return [.. system.QueryWmi(Wmi.Storage, "MSFT_PhysicalDisk", "DeviceId", "FriendlyName", "MediaType", "HealthStatus")
            .Select(r => new DiskInfo(
                r.Text("FriendlyName"),
                r.Number("MediaType") switch { 3 => DiskKind.Hdd, 4 => DiskKind.Ssd, _ => DiskKind.Unknown },
                r.Number("HealthStatus") switch { 0 => DiskHealth.Healthy, 1 => DiskHealth.Warning, 2 => DiskHealth.Unhealthy, _ => DiskHealth.Unknown },
                windowsDisks.Contains(r.Text("DeviceId"))))];
    }
}
