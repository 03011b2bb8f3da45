/*
 * The diagnosis scan behind the Diagnosis page: eight read-only checks over the hardware probe,
 * the engine's view of its tweaks, the displays, the startup apps and the power plan. Every check
 * reports, passes included, so the page can list what is fine. A reading that fails throws.
 */
using Pulse.Core.Engine;
using Pulse.Core.Games;
using Pulse.Core.Hardware;
using Pulse.Core.Platform;

namespace Pulse.Core.Diagnostics;

/// <param name="enabledStartupApps">Counts the apps that start with Windows (the Startup page's list).</param>
public sealed class Diagnostician(ISystem system, OptimizationEngine engine, Func<int> enabledStartupApps)
{
    /// <summary>Less memory than this is little for games (Windows shows a bit under the sticks' size).</summary>
    private const ulong FewMemoryBytes = 7UL << 30;
    /// <summary>Below this share free (percent), Windows and updates run short of room.</summary>
    private const double FewFreePercent = 10;
    /// <summary>More startup apps than this is a to-do, as on the Dashboard.</summary>
    private const int FewStartupApps = 4;
    /// <summary>A battery holding less than this share of its design charge is worn.</summary>
    private const int WornBatteryPercent = 80;
    /// <summary>A graphics card driver older than this misses the fixes games get.</summary>
    private static readonly TimeSpan OldDriver = TimeSpan.FromDays(365);

    /// <summary>Reads the PC and runs every check, in the order the page lists them. Changes nothing.</summary>
    public (HardwareSnapshot Hardware, IReadOnlyList<DiagnosticIssue> Issues) Run()
    {
        // The hardware is read once, and this one snapshot is handed to every check that needs it
        // and returned with the findings, so the page shows the same readings the checks judged.
        HardwareSnapshot hw = HardwareProbe.Collect(system);
        // Spreading the checks into a list runs each of them here, the lazy Displays included, so
        // a reading that throws fails the whole Run. The last slot holds exactly one finding: the
        // battery check on a laptop, the power plan check on a desktop.
        List<DiagnosticIssue> issues = [.. Protections(), .. Memory(hw), .. Displays(hw), .. Disks(hw), .. Graphics(hw), Startup(), GameMode(), hw.IsLaptop ? Battery(hw) : Power()];
        return (hw, issues);
    }

    /// <summary>
    /// A pass keeps the record's defaults: Low impact, no fix and no button.
    /// </summary>
    private static DiagnosticIssue Pass(string id, string title, string detail = "") => new(id, title, detail, Severity.Pass);

    /// <summary>One Problem per protection a repair tweak finds off (fully or in part); "repairs" when none is.</summary>
    private IEnumerable<DiagnosticIssue> Protections()
    {
        // Only repair tweaks are judged, and Partial counts as off just like Inactive. The
        // finding's id and its TweakId are both the tweak's own id, so the RunTweak fix applies
        // the very tweak that was found off.
        List<DiagnosticIssue> off = [.. engine.Catalog
            .Where(t => t.IsRepair && engine.GetStatus(t).State is TweakState.Inactive or TweakState.Partial)
            .Select(t => new DiagnosticIssue(t.Id, L.T(t.Name), L.T(t.Description), Severity.Problem, Impact.High, FixKind.RunTweak, L.T("Repair"), t.Id))];
        // Several protections that are off give several Problems; none off gives a single pass.
        return off.Count > 0 ? off : [Pass("repairs", L.T("Windows protections are on"))];
    }

    private static IEnumerable<DiagnosticIssue> Memory(HardwareSnapshot hw)
    {
        // Rounded to whole GiB for the titles: for example, 17,054,000,000 bytes / 1,073,741,824
        // is about 15.88, which reads as 16 GB.
        double gb = Math.Round(hw.MemoryTotalBytes / (1024.0 * 1024 * 1024));
        List<DiagnosticIssue> found = [];
        // Only the first slow stick is reported, even when several run below their rating; for
        // example, rated 3200 MT/s but configured at 2133 MT/s.
        if (hw.Memory.FirstOrDefault(m => m.ConfiguredMts < m.RatedMts) is { } slow)
        {
            found.Add(new DiagnosticIssue("memory.speed",
                L.F($"Memory runs at {slow.ConfiguredMts} MT/s, below its {slow.RatedMts} MT/s"),
                L.T("The memory is made for more speed than the PC gives it. The setting is in the firmware, outside Windows."),
                Severity.Problem, Impact.Medium, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [
                    L.T("Restart the PC and open its firmware setup (usually Del or F2 while it starts)."),
                    L.T("Turn on the memory profile: XMP, EXPO or DOCP."),
                    L.T("Save and restart."),
                ],
            });
        }
        // The limit is 7 GiB, so 8 GB of sticks that Windows shows as about 7.9 GiB pass, while 6
        // GB is flagged. A total of zero means there is no reading and is skipped.
        if (hw.MemoryTotalBytes is > 0 and < FewMemoryBytes)
        {
            found.Add(new DiagnosticIssue("memory.amount", L.F($"{gb:0} GB of memory is little for games"),
                L.T("Games today want 16 GB. With less, Windows moves memory to the drive and games stutter."), Severity.Info, Impact.High));
        }
        // Exactly one stick; no sticks read at all does not count as one channel.
        if (hw.Memory.Count == 1)
        {
            found.Add(new DiagnosticIssue("memory.channel", L.T("Memory runs on one channel"),
                L.T("With one memory stick the processor reaches memory half as fast as with two. A second stick of the same size and speed doubles it."), Severity.Info, Impact.Medium));
        }
        // With exactly one stick the channel finding is always added, so this pass only ever shows
        // the stick count when there are two or more sticks, and it shows the plain size when none
        // were read.
        return found.Count > 0 ? found
            : [Pass("memory", hw.Memory.Count > 1 ? L.F($"{gb:0} GB of memory on {hw.Memory.Count} sticks, at full speed") : L.F($"{gb:0} GB of memory"))];
    }

    /// <summary>One finding per display ("display.hz.&lt;device&gt;"), and on a desktop where the displays are plugged in.</summary>
    private IEnumerable<DiagnosticIssue> Displays(HardwareSnapshot hw)
    {
        // Every display gives one finding, a Problem or a pass, and both carry the device and the
        // best rate.
        foreach (DisplayInfo display in system.Displays)
        {
            string id = "display.hz." + display.DeviceName;
            string name = Name(display.DeviceName);
            // DefaultIfEmpty means a display that lists no modes gets its current rate as the
            // best, so it passes and Max does not throw. Example: current 60, supported {60, 144}
            // gives best 144, a Problem, and a "Set 144 Hz" button.
            int best = display.SupportedHz.DefaultIfEmpty(display.CurrentHz).Max();
            yield return display.CurrentHz < best
                ? new DiagnosticIssue(id, L.F($"{name} runs at {display.CurrentHz} Hz, but can do {best} Hz"),
                    L.T("Windows often leaves a new display at a low rate. A higher rate makes every movement smoother."),
                    Severity.Problem, Impact.High, FixKind.RefreshRate, L.F($"Set {best} Hz"), DisplayDevice: display.DeviceName, TargetHz: best)
                : Pass(id, L.F($"{name} runs at its best rate, {display.CurrentHz} Hz")) with { DisplayDevice = display.DeviceName, TargetHz = best };
        }
        // A desktop with a graphics card draws games on the card only when the display is plugged into it.
        if (!hw.IsLaptop && hw.Gpus.Any(g => !g.IsIntegrated && !g.HasNoDriver)
            && hw.Gpus.Any(g => g.IsIntegrated && g.DrivesDisplay) && !hw.Gpus.Any(g => !g.IsIntegrated && g.DrivesDisplay))
        {
            // Only on a desktop that has a card with a driver, where an integrated chip drives a
            // display and no card drives any display.
            yield return new DiagnosticIssue("display.port", L.T("The display is plugged into the motherboard"),
                L.T("The graphics card sits idle: games are drawn by the graphics inside the processor."),
                Severity.Problem, Impact.High, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [
                    L.T("Unplug the display cable from the ports at the top of the PC's back, next to the USB ports."),
                    L.T("Plug it into the graphics card: the ports lower down, lying flat."),
                ],
            };
        }
    }

    /// <summary>"\\.\DISPLAY2" reads "Display 2".</summary>
    private static string Name(string device) =>
        device.LastIndexOf("DISPLAY", StringComparison.OrdinalIgnoreCase) is var at and >= 0
            ? L.F($"Display {device[(at + "DISPLAY".Length)..]}")
            : device;

    private static IEnumerable<DiagnosticIssue> Disks(HardwareSnapshot hw)
    {
        List<DiagnosticIssue> found = [];
        // Every drive in Warning or Unhealthy state is named in one finding, joined with commas,
        // rather than one finding per drive.
        if (hw.Disks.Where(d => d.Health is DiskHealth.Warning or DiskHealth.Unhealthy).Select(d => d.Name).ToList() is { Count: > 0 } failing)
        {
            found.Add(new DiagnosticIssue("disk.health", L.F($"A drive reports trouble: {string.Join(", ", failing)}"),
                L.T("Windows reads warning signs from the drive itself. Drives that say so often fail soon after."),
                Severity.Problem, Impact.High, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [L.T("Copy what matters on it to another drive or the cloud now."), L.T("Replace the drive.")],
            });
        }
        // Only the drive that holds Windows is judged; other hard disks are not reported.
        if (hw.Disks.Any(d => d.HoldsWindows && d.Kind == DiskKind.Hdd))
        {
            found.Add(new DiagnosticIssue("disk.type", L.T("Windows is on a hard disk"),
                L.T("An SSD starts Windows and loads games several times faster."), Severity.Info, Impact.High));
        }
        // Skipped when the system drive's space could not be read. Example: 40 GB free of 500 GB
        // is 8%, which is below 10%, so it is a Problem with a Cleanup button.
        if (hw.SystemDriveSpace is { } space && 100.0 * space.FreeBytes / space.TotalBytes < FewFreePercent)
        {
            found.Add(new DiagnosticIssue("disk.space", L.F($"Drive {hw.SystemDrive} is almost full: {Fmt.Size(space.FreeBytes)} free"),
                L.T("Windows slows down and updates fail without free space."), Severity.Problem, Impact.Medium, FixKind.OpenCleanup, L.T("Clean up")));
        }
        return found.Count > 0 ? found : [Pass("disk", L.T("Drives are healthy and have room"))];
    }

    private IEnumerable<DiagnosticIssue> Graphics(HardwareSnapshot hw)
    {
        List<DiagnosticIssue> found = [];
        // A missing driver is checked first, and the age check only runs when no chip lacks a
        // driver, so at most one driver finding appears.
        if (hw.Gpus.FirstOrDefault(g => g.HasNoDriver) is { } bare)
        {
            found.Add(new DiagnosticIssue("gpu.nodriver", L.T("The graphics have no driver"),
                L.F($"Windows runs \"{bare.Name}\" with its basic driver: no acceleration for games."),
                Severity.Problem, Impact.High, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [L.T("Open Windows Update and install the optional driver updates."), L.T("Or download the driver from the maker of the graphics: NVIDIA, AMD or Intel.")],
            });
        }
        else if (hw.Gpus.FirstOrDefault(g => !g.IsIntegrated && g.DriverDate < DateTime.Now - OldDriver) is { } old)
        {
            // Only the first card that is not integrated is judged, against the local time now
            // minus 365 days; for example, a driver dated 400 days back is flagged. Integrated
            // chips are never judged by age.
            found.Add(new DiagnosticIssue("gpu.driver", L.F($"The graphics driver is from {old.DriverDate:MMMM yyyy}"),
                L.F($"Newer drivers for \"{old.Name}\" bring fixes and speed for recent games."),
                Severity.Problem, Impact.Medium, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [L.T("Download the latest driver from the maker of the graphics card: NVIDIA, AMD or Intel."), L.T("Install it and restart.")],
            });
        }
        // On a laptop with two chips, Windows lets each game run on the weak one unless told otherwise.
        if (hw.IsLaptop && hw.Gpus.Any(g => g.IsIntegrated) && hw.Gpus.Any(g => !g.IsIntegrated)
            && system.Registry.Get(RegHive.CurrentUser, GameTuner.GpuKey, "DirectXUserGlobalSettings")?.Data.Contains("GpuPreference=2;", StringComparison.Ordinal) != true)
        {
            // Needs both kinds of chip on a laptop. The user's DirectX graphics setting counts as
            // set only when it holds that exact text; a missing value also raises this Info.
            found.Add(new DiagnosticIssue("gpu.hybrid", L.T("Games may run on the weaker graphics chip"),
                L.T("This laptop has two graphics chips, and Windows picks one for each game. The one inside the processor saves battery but is slower."),
                Severity.Info, Impact.High, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [L.T("Open Pulse's Games page and turn on Fast graphics for your games."), L.T("Or in Windows: Settings, System, Display, Graphics; pick the game and choose High performance.")],
            });
        }
        // The pass appears only when none of the three graphics findings applied.
        return found.Count > 0 ? found : [Pass("gpu", L.T("The graphics driver is in order"))];
    }

    private DiagnosticIssue Startup()
    {
        // The callback is asked on every Run, so the count follows changes made on the Startup
        // page.
        int apps = enabledStartupApps();
        // More than 4 apps is a Problem. For example, 5 apps gives a "Choose apps" button, while 4
        // or fewer pass, with singular wording for exactly 1.
        return apps > FewStartupApps
            ? new DiagnosticIssue("startup.many", L.F($"{apps} apps start with Windows"),
                L.T("Each one makes Windows start slower and takes memory while you play."), Severity.Problem, Impact.Medium, FixKind.OpenStartup, L.T("Choose apps"))
            : Pass("startup", apps == 1 ? L.T("1 app starts with Windows") : L.F($"{apps} apps start with Windows"));
    }

    private DiagnosticIssue GameMode()
    {
        // A catalog without this tweak makes the whole scan throw rather than skip the check.
        Tweak tweak = engine.Find("gpu.gamemode") ?? throw new InvalidOperationException("The catalog has no gpu.gamemode.");
        // Active and Applied both count as on. The pass and the Problem share the id
        // "gamemode.off", so the page tracks a single row for Game Mode either way.
        return engine.GetStatus(tweak).State is TweakState.Active or TweakState.Applied
            ? Pass("gamemode.off", L.T("Game Mode is on"))
            : new DiagnosticIssue("gamemode.off", L.T("Game Mode is off"), L.T(tweak.Description), Severity.Problem, Impact.Medium, FixKind.RunTweak, L.T("Turn on"), tweak.Id);
    }

    /// <summary>
    /// Only the Power saver scheme is flagged; every other active scheme passes. This check runs on
    /// desktops only.
    /// </summary>
    private DiagnosticIssue Power() =>
        system.ActiveScheme == PowerGuids.PowerSaver
            ? new DiagnosticIssue("power.saver", L.T("The power plan saves power"),
                L.T("Power saver holds the processor back, which a desktop does not need."), Severity.Problem, Impact.High, FixKind.Manual, L.T("Show steps"))
            {
                ManualSteps = [L.T("Open Control Panel, Hardware and Sound, Power Options."), L.T("Choose Balanced or High performance.")],
            }
            : Pass("power", L.T("The power plan does not hold the processor back"));

    /// <summary>
    /// With no health reading the battery passes and says so. A reading below 80 is only Info, and
    /// the pass caps at 100, so a reading of 103 shows as 100%.
    /// </summary>
    private static DiagnosticIssue Battery(HardwareSnapshot hw) =>
        hw.Battery?.HealthPercent is { } health && health < WornBatteryPercent
            ? new DiagnosticIssue("battery.wear", L.F($"The battery holds {health}% of its original charge"),
                L.T("Batteries wear with use. Below 80% it runs out noticeably sooner; a service shop can replace it."), Severity.Info, Impact.Low)
            : Pass("battery", hw.Battery?.HealthPercent is { } h
                ? L.F($"The battery holds {Math.Min(h, 100)}% of its original charge")
                : L.T("Battery wear: Windows gives no reading"));
}
