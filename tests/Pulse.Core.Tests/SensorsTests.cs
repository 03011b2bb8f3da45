using Pulse.Core.Hardware;
using Pulse.Core.Monitoring;
using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public class SensorsTests
{
    /// <summary>
    /// One GiB, 2^30 bytes, used for memory and disk sizes.
    /// </summary>
    private const ulong Gb = 1UL << 30;

    [Fact]
    public void ASampleReadsTheCountersMemoryAndPowerThrottledAndNot()
    {
        // Memory is 16 GB in total with 6 GB free, so the sample below reads 10 GB used.
        var system = new MemorySystem { CpuUtility = 42, Memory = new(16 * Gb, 6 * Gb), Power = new(0, 1, 57) };
        // Two processes on one adapter add up; the other adapter and the copy engine do not count.
        system.GpuEngines.AddRange([
            new("pid_10_luid_0x00000000_0x0000D1B5_phys_0_eng_0_engtype_3D", 30),
            new("pid_11_luid_0x00000000_0x0000D1B5_phys_0_eng_0_engtype_3D", 25),
            new("pid_11_luid_0x00000000_0x0000AAAA_phys_0_eng_0_engtype_3D", 10),
            new("pid_12_luid_0x00000000_0x0000D1B5_phys_0_eng_3_engtype_Copy", 90)]);
        using var monitor = new MonitorService(system);

        MonitorSample calm = monitor.Sample();
        // CPU 42 passes through unchanged, and used memory is 16 − 6 = 10 GB. With no
        // PerformanceLimit set, the last field reads 100.
        Assert.Equal(new MonitorSample(false, 42, 55, 10 * Gb, 16 * Gb, 57, false, 100), calm);

        // A utility reading of 130 is capped at 100 and a limit of 61 is reported, with both flags
        // now true. No GPU engines means no GPU value, and the second power reading leaves its
        // field null.
        system.CpuUtility = 130;
        system.PerformanceLimit = 61;
        system.GpuEngines.Clear();
        system.Power = new(1, 128, 255);
        MonitorSample held = monitor.Sample();
        Assert.Equal(new MonitorSample(true, 100, null, 10 * Gb, 16 * Gb, null, true, 61), held);

        // Dispose is called before the using block ends so the open count can be checked; the
        // using statement then disposes the monitor a second time.
        monitor.Dispose();
        Assert.Equal(0, system.OpenCounterSets);
    }

    [Fact]
    public void TheBaselineIsMeasuredSavedAndLoadedBackAndADamagedOneIsNone()
    {
        var system = new MemorySystem { CpuUtility = 4, ProcessCount = 150, Memory = new(16 * Gb, 12 * Gb) };
        SystemSnapshot before;
        using (var monitor = new MonitorService(system))
        {
            // The 6 startup apps and the 31,000 ms boot time are passed in. The process count,
            // used memory of 16 − 12 = 4 GB and idle CPU of 4 come from the monitor.
            before = SystemSnapshot.Capture(monitor, 6, 31_000);
        }
        Assert.Equal((150, 4 * Gb, 6, 4.0, 31_000), (before.ProcessCount, before.MemoryUsedBytes, before.EnabledStartupApps, before.IdleCpuPercent, before.BootMs));

        string dir = Directory.CreateTempSubdirectory("pulse-baseline").FullName;
        string file = Path.Combine(dir, "baseline.json");
        before.Save(file);
        // Load gives back a value equal to the one saved.
        Assert.Equal(before, SystemSnapshot.Load(file));

        // A truncated file and a missing one both load as null rather than throwing.
        File.WriteAllText(file, "{ \"ProcessCount\": ");
        Assert.Null(SystemSnapshot.Load(file));
        Assert.Null(SystemSnapshot.Load(Path.Combine(dir, "missing.json")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TheProbeDescribesALaptopFromWmi()
    {
        MemorySystem system = TestMachine.Laptop();

        HardwareSnapshot hw = HardwareProbe.Collect(system);

        Assert.Equal(("Contoso", "Book 15", "Intel(R) Core(TM) i7-1260P", "Microsoft Windows 11 Pro", 42_000), (hw.Manufacturer, hw.Model, hw.CpuName, hw.OsName, hw.LastBootMs));
        // Of the three video controllers, only the two whose PNPDeviceID starts with PCI are
        // listed. The Intel one counts as integrated.
        Assert.Equal(["Intel(R) Iris(R) Xe Graphics", "NVIDIA GeForce RTX 3050 Laptop GPU"], hw.Gpus.Select(g => g.Name));
        Assert.Equal([true, false], hw.Gpus.Select(g => g.IsIntegrated));
        // The WMI DriverDate text is parsed down to a DateTime.
        Assert.Equal(new DateTime(2021, 3, 4), hw.Gpus[0].DriverDate);
        // Health is full-charge capacity over designed capacity: 45,000 / 50,000 = 90%.
        Assert.Equal(90, hw.Battery?.HealthPercent);
        Assert.True(hw.IsLaptop);
        // The system drive is C:, taken from Win32_OperatingSystem, so its 100 GB free of 500 GB
        // is used rather than D:'s figures.
        Assert.Equal(new DriveSpace(100 * (long)Gb, 500 * (long)Gb), hw.SystemDriveSpace);
        // Disk 0 holds Windows because partition C sits on disk number 0.
        Assert.Equal([true, false], hw.Disks.Select(d => d.HoldsWindows));
        Assert.Equal(new DeviceInfo(true, 2), DeviceInfo.Read(system));
    }

    [Fact]
    public void ADesktopHasNoBatteryAndAnUnreadableCapacityLeavesTheHealthUnknown()
    {
        MemorySystem system = TestMachine.Laptop();
        // Without the enclosure and battery classes there is no battery, and the machine no longer
        // counts as a laptop.
        system.ClearWmi(@"root\cimv2", "Win32_SystemEnclosure");
        system.ClearWmi(@"root\cimv2", "Win32_Battery");
        Assert.Null(HardwareProbe.Collect(system).Battery);
        Assert.False(DeviceInfo.Read(system).IsLaptop);

        system.AddWmi(@"root\cimv2", "Win32_Battery", new() { ["DeviceID"] = "1" });
        // A battery whose BatteryStaticData query fails is still reported, with its health left
        // null.
        system.FailingWmi.Add(@"root\wmi:BatteryStaticData");
        Assert.Equal(new BatteryInfo(null), HardwareProbe.Collect(system).Battery);

        // A failing processor query, unlike the battery one, makes Collect throw.
        system.FailingWmi.Add(@"root\cimv2:Win32_Processor");
        Assert.Throws<InvalidOperationException>(() => HardwareProbe.Collect(system));
    }
}

/// <summary>A laptop as WMI describes it, on the stand-in.</summary>
internal static class TestMachine
{
    private const string Cim = @"root\cimv2";
    private const string Storage = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// Each call builds a new MemorySystem, so a test can change or clear its WMI rows without
    /// affecting the others.
    /// </summary>
    public static MemorySystem Laptop()
    {
        var system = new MemorySystem { BootMs = 42_000 };
        system.AddWmi(Cim, "Win32_ComputerSystem", new() { ["Manufacturer"] = "Contoso", ["Model"] = "Book 15", ["TotalPhysicalMemory"] = 16UL << 30, ["PCSystemType"] = (ushort)1 });
        system.AddWmi(Cim, "Win32_SystemEnclosure", new() { ["ChassisTypes"] = new ushort[] { 10 } });
        system.AddWmi(Cim, "Win32_OperatingSystem", new() { ["Caption"] = "Microsoft Windows 11 Pro", ["SystemDrive"] = "C:" });
        system.AddWmi(Cim, "Win32_Processor", new() { ["Name"] = "Intel(R) Core(TM) i7-1260P" });
        system.AddWmi(Cim, "Win32_VideoController", new() { ["Name"] = "Intel(R) Iris(R) Xe Graphics", ["AdapterCompatibility"] = "Intel Corporation", ["PNPDeviceID"] = @"PCI\VEN_8086&DEV_46A6", ["DriverVersion"] = "30.0.100.9684", ["DriverDate"] = "20210304000000.000000-000", ["CurrentHorizontalResolution"] = 1920u });
        // This driver date is set 30 days before the current day in WMI's date form, so it stays
        // recent whenever the tests run.
        system.AddWmi(Cim, "Win32_VideoController", new() { ["Name"] = "NVIDIA GeForce RTX 3050 Laptop GPU", ["AdapterCompatibility"] = "NVIDIA", ["PNPDeviceID"] = @"PCI\VEN_10DE&DEV_25A2", ["DriverVersion"] = "31.0.15.5222", ["DriverDate"] = DateTime.Now.AddDays(-30).ToString("yyyyMMdd") + "000000.000000-000" });
        // A controller with a non-PCI device ID and no vendor, which the probe leaves out of the
        // GPU list.
        system.AddWmi(Cim, "Win32_VideoController", new() { ["Name"] = "Virtual Display Adapter", ["PNPDeviceID"] = @"ROOT\DISPLAY\0000" });
        system.AddWmi(Cim, "Win32_PhysicalMemory", new() { ["Capacity"] = 8UL << 30, ["Speed"] = 3200u, ["ConfiguredClockSpeed"] = 3200u, ["DeviceLocator"] = "DIMM A" });
        system.AddWmi(Cim, "Win32_PhysicalMemory", new() { ["Capacity"] = 8UL << 30, ["Speed"] = 3200u, ["ConfiguredClockSpeed"] = 3200u, ["DeviceLocator"] = "DIMM B" });
        system.AddWmi(Cim, "Win32_LogicalDisk", new() { ["DeviceID"] = "C:", ["FreeSpace"] = 100UL << 30, ["Size"] = 500UL << 30 });
        system.AddWmi(Cim, "Win32_LogicalDisk", new() { ["DeviceID"] = "D:", ["FreeSpace"] = 1UL << 30, ["Size"] = 900UL << 30 });
        system.AddWmi(Storage, "MSFT_Partition", new() { ["DriveLetter"] = 'C', ["DiskNumber"] = 0u });
        system.AddWmi(Storage, "MSFT_PhysicalDisk", new() { ["DeviceId"] = "0", ["FriendlyName"] = "NVMe SSD", ["MediaType"] = (ushort)4, ["HealthStatus"] = (ushort)0 });
        system.AddWmi(Storage, "MSFT_PhysicalDisk", new() { ["DeviceId"] = "1", ["FriendlyName"] = "Archive HDD", ["MediaType"] = (ushort)3, ["HealthStatus"] = (ushort)0 });
        system.AddWmi(Cim, "Win32_Battery", new() { ["DeviceID"] = "1" });
        system.AddWmi(@"root\wmi", "BatteryStaticData", new() { ["DesignedCapacity"] = 50_000u });
        system.AddWmi(@"root\wmi", "BatteryFullChargedCapacity", new() { ["FullChargedCapacity"] = 45_000u });
        return system;
    }
}
