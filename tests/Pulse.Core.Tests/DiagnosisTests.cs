/*
 * Runs a Diagnostician over a TestMachine.Laptop system and checks the hardware it reports and its
 * ordered list of issues. Each issue has an id, a severity and a fix kind: a tweak to run, a
 * refresh rate to set, a page to open, manual steps or none. The first test applies the fixes
 * through the same OptimizationEngine, reruns the scan, then reverts the display change. The
 * second test replaces WMI rows, the active power plan and the startup count, then checks the
 * flags raised and that a failed WMI read aborts the scan.
 */
using Pulse.Core.Diagnostics;
using Pulse.Core.Engine;
using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public class DiagnosisTests
{
    private const string Display = @"\\.\DISPLAY1";

    /// <summary>
    /// Each call makes its own temp folder for the journal and hands it back so the test can delete
    /// it; startupApps is the count the diagnostician reads through its delegate.
    /// </summary>
    private static (Diagnostician Scan, OptimizationEngine Engine, string Dir) Scanner(MemorySystem system, int startupApps = 3)
    {
        string dir = Directory.CreateTempSubdirectory("pulse-diagnosis").FullName;
        var engine = new OptimizationEngine(system, new ChangeJournal(Path.Combine(dir, "journal.json")));
        return (new Diagnostician(system, engine, () => startupApps), engine, dir);
    }

    [Fact]
    public void TheScanFindsAProtectionOffGameModeOffAndASlowDisplayThenPassesOnceTheyAreFixed()
    {
        MemorySystem system = TestMachine.Laptop();
        system.Registry.Set(RegHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", RegValue.FromDword(0));
        system.Registry.Set(RegHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegValue.FromDword(0));
        // The display runs at 60 Hz while 144 Hz is available, as TargetHz shows below.
        system.Screens.Add(new MemoryDisplay(Display, 60, 60, 120, 144));
        var (scan, engine, dir) = Scanner(system);

        var (hardware, issues) = scan.Run();

        Assert.Equal("Contoso", hardware.Manufacturer);
        // The order of ids is asserted exactly, so reordering the checks breaks this line and the
        // indexes on the next one.
        Assert.Equal(["repair.smartscreen", "memory", "display.hz." + Display, "disk", "gpu.hybrid", "startup", "gamemode.off", "battery"], issues.Select(i => i.Id));
        DiagnosticIssue smartScreen = issues[0], display = issues[2], gameMode = issues[6];
        Assert.Equal((Severity.Problem, FixKind.RunTweak, "repair.smartscreen"), (smartScreen.Severity, smartScreen.Fix, smartScreen.TweakId));
        Assert.Equal((Severity.Problem, FixKind.RefreshRate, Display, 144), (display.Severity, display.Fix, display.DisplayDevice, display.TargetHz));
        Assert.Equal((Severity.Problem, FixKind.RunTweak, "gpu.gamemode"), (gameMode.Severity, gameMode.Fix, gameMode.TweakId));

        // A license whose delegate returns false is the Free plan, and it is enough for both
        // fixing tweaks.
        var free = new License(() => false);
        Assert.All(engine.Apply([smartScreen.TweakId!, gameMode.TweakId!], free, false).Results, r => Assert.True(r.Success));
        // The rate change is journaled with kind "display" and the device as its ref id; ActiveFor
        // uses that pair below to find it again.
        Assert.True(engine.RunJournaled("display", Display, "Refresh rate 144 Hz", rec => rec.SetRefreshRate(Display, 144)).Success);

        var after = scan.Run().Issues;
        // After the fixes the SmartScreen issue shows up under "repairs", while the display and
        // Game Mode issues keep their ids.
        Assert.Equal(["repairs", "display.hz." + Display, "gamemode.off"], after.Where(i => i.Id is "repairs" or "gamemode.off" || i.Id.StartsWith("display.")).Select(i => i.Id));
        // Issues whose ids start with "gpu." are left out because the hybrid graphics finding is
        // not fixed here.
        Assert.All(after.Where(i => !i.Id.StartsWith("gpu.")), i => Assert.Equal(Severity.Pass, i.Severity));

        // Revert at the keep prompt: the set the page finds by its device puts the earlier rate back.
        Assert.True(engine.RevertChangeSet(engine.Journal.ActiveFor("display", display.DisplayDevice!)!.Id).Success);
        // Reverting the set brings back the 60 Hz rate, and with it the display problem.
        Assert.Equal((Severity.Problem, 60), (scan.Run().Issues.Single(i => i.Id == display.Id).Severity, system.Screens[0].CurrentHz));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TheHardwareChecksFlagWhatHoldsADesktopBackAndAFailedReadingThrows()
    {
        MemorySystem system = TestMachine.Laptop();
        // With the enclosure and battery rows cleared, no "battery" issue appears in the list
        // below.
        system.ClearWmi(@"root\cimv2", "Win32_SystemEnclosure");
        system.ClearWmi(@"root\cimv2", "Win32_Battery");
        system.ClearWmi(@"root\cimv2", "Win32_PhysicalMemory");
        // A single 4 GiB module rated 3200 but clocked at 2400 leads to the memory.speed,
        // memory.amount and memory.channel issues.
        system.AddWmi(@"root\cimv2", "Win32_PhysicalMemory", new() { ["Capacity"] = 4UL << 30, ["Speed"] = 3200u, ["ConfiguredClockSpeed"] = 2400u });
        system.ClearWmi(@"root\cimv2", "Win32_ComputerSystem");
        system.AddWmi(@"root\cimv2", "Win32_ComputerSystem", new() { ["TotalPhysicalMemory"] = 4UL << 30 });
        system.ClearWmi(@"root\cimv2", "Win32_LogicalDisk");
        // 20 GiB free on a 500 GiB C: drive leads to disk.space, whose fix opens cleanup.
        system.AddWmi(@"root\cimv2", "Win32_LogicalDisk", new() { ["DeviceID"] = "C:", ["FreeSpace"] = 20UL << 30, ["Size"] = 500UL << 30 });
        system.ClearWmi(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk");
        // This disk row leads to the disk.health and disk.type issues.
        system.AddWmi(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk", new() { ["DeviceId"] = "0", ["FriendlyName"] = "Old HDD", ["MediaType"] = (ushort)3, ["HealthStatus"] = (ushort)1 });
        system.ClearWmi(@"root\cimv2", "Win32_VideoController");
        // The adapter on the processor has a resolution and the card has none, which gives
        // display.port; the card's driver date gives gpu.driver.
        system.AddWmi(@"root\cimv2", "Win32_VideoController", new() { ["Name"] = "AMD Radeon(TM) Graphics", ["AdapterCompatibility"] = "Advanced Micro Devices, Inc.", ["CurrentHorizontalResolution"] = 2560u });
        system.AddWmi(@"root\cimv2", "Win32_VideoController", new() { ["Name"] = "AMD Radeon RX 6600", ["AdapterCompatibility"] = "Advanced Micro Devices, Inc.", ["DriverDate"] = "20220101000000.000000-000" });
        system.Active = PowerGuids.PowerSaver;
        // Nine startup apps give startup.many, whose fix opens the startup page.
        var (scan, _, dir) = Scanner(system, startupApps: 9);

        var issues = scan.Run().Issues.ToDictionary(i => i.Id);

        // The display hangs on the processor's graphics while the card has none, and its old driver is due.
        Assert.Equal(["repairs", "memory.speed", "memory.amount", "memory.channel", "display.port", "disk.health", "disk.type", "disk.space", "gpu.driver", "startup.many", "gamemode.off", "power.saver"], issues.Keys);
        // memory.speed is a problem that comes with three manual steps; memory.amount is only
        // information, with nothing to run.
        Assert.Equal((Severity.Problem, 3), (issues["memory.speed"].Severity, issues["memory.speed"].ManualSteps.Count));
        Assert.Equal((Severity.Info, FixKind.None), (issues["memory.amount"].Severity, issues["memory.amount"].Fix));
        Assert.Equal(FixKind.OpenCleanup, issues["disk.space"].Fix);
        Assert.Equal(FixKind.OpenStartup, issues["startup.many"].Fix);
        Assert.Equal(FixKind.Manual, issues["power.saver"].Fix);

        // FailingWmi keys are "namespace:class"; a failed reading stops the whole scan with
        // InvalidOperationException rather than dropping that check.
        system.FailingWmi.Add(@"root\Microsoft\Windows\Storage:MSFT_PhysicalDisk");
        Assert.Throws<InvalidOperationException>(() => scan.Run());
        Directory.Delete(dir, true);
    }
}
