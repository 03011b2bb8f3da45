/*
 * What the PC is made of, as the hardware probe read it once: shown on the Dashboard and checked
 * by the diagnosis.
 */
namespace Pulse.Core.Hardware;

/// <param name="OsName">The Windows caption, such as "Microsoft Windows 11 Pro".</param>
/// <param name="Battery">Null when the PC has no battery.</param>
/// <param name="LastBootMs">How long the last start of Windows took; null when unknown.</param>
/// <param name="SystemDrive">The drive Windows is on, such as "C:".</param>
public sealed record HardwareSnapshot(
    string Manufacturer,
    string Model,
    string CpuName,
    IReadOnlyList<GpuInfo> Gpus,
    string OsName,
    BatteryInfo? Battery,
    int? LastBootMs,
    bool IsLaptop,
    ulong MemoryTotalBytes,
    IReadOnlyList<MemoryModule> Memory,
    string SystemDrive,
    DriveSpace? SystemDriveSpace,
    IReadOnlyList<DiskInfo> Disks);

/// <param name="IsIntegrated">The graphics inside the processor, as opposed to a graphics card.</param>
/// <param name="HasNoDriver">Windows runs it on its basic display driver.</param>
/// <param name="DrivesDisplay">A display is plugged into it now.</param>
public sealed record GpuInfo(string Name, bool IsIntegrated, bool HasNoDriver, string DriverVersion, DateTime? DriverDate, bool DrivesDisplay);

/// <param name="HealthPercent">Full-charge capacity over design capacity; may pass 100. Null: no reading.</param>
public sealed record BatteryInfo(int? HealthPercent);

/// <param name="RatedMts">The speed the module is made for; null when unknown.</param>
/// <param name="ConfiguredMts">The speed it runs at; null when unknown.</param>
public sealed record MemoryModule(ulong CapacityBytes, int? RatedMts, int? ConfiguredMts, string Slot);

public sealed record DriveSpace(long FreeBytes, long TotalBytes);

public enum DiskKind { Unknown, Ssd, Hdd }

public enum DiskHealth { Unknown, Healthy, Warning, Unhealthy }

/// <param name="HoldsWindows">The system drive is on this disk.</param>
public sealed record DiskInfo(string Name, DiskKind Kind, DiskHealth Health, bool HoldsWindows);
