/*
 * Everything the app's pages reach Pulse.Core through: the settings, the engine and its journal,
 * the account and the licence it confirms, and each page's service, all over one platform object
 * (WindowsSystem when the app starts; the in-memory stand-in in tests).
 */
using Pulse.Core.Accounts;
using Pulse.Core.Cleanup;
using Pulse.Core.Diagnostics;
using Pulse.Core.Engine;
using Pulse.Core.Hardware;
using Pulse.Core.Platform;
using Pulse.Core.Settings;
using Pulse.Core.Startup;

namespace Pulse.Core;

public sealed class PulseHost
{
    private readonly ISystem _system;

    /// <summary>Pulse on <paramref name="system"/>, signed in to <paramref name="server"/> (PulseServer.Current when null).</summary>
    public PulseHost(ISystem system, Uri? server = null)
    {
        _system = system;
        Settings = PulseSettings.Load();
        Engine = new OptimizationEngine(system, new ChangeJournal(PulsePaths.JournalFile));
        Account = new AccountSession(server ?? PulseServer.Current);
        // The licence is the plan the account server confirmed, and nothing else.
        License = new License(() => Account.IsPro);
        ChangedBack = new ChangedBackFinder(Engine);
        Startup = new StartupService(system);
        Cleanup = new CleanupService(system);
        Device = DeviceInfo.Read(system);
        DeviceScope scope = Device.IsLaptop ? DeviceScope.Laptop : DeviceScope.Desktop;
        Presets = [.. Engine.Presets.Where(p => p.Scope == DeviceScope.Any || p.Scope == scope)];
        var run = new RunRecord(typeof(PulseHost).Assembly.GetName().Version?.ToString(3) ?? "", RunRecord.WindowsBuild(system));
        (PulseUpdated, WindowsUpdated) = (run.PulseUpdated, run.WindowsUpdated);
        // Nothing else confirms a stored plan: until the server answers, the account is Free.
        _ = Account.Refresh();
    }

    public PulseSettings Settings { get; }
    public OptimizationEngine Engine { get; }
    public AccountSession Account { get; }
    public License License { get; }
    public ChangedBackFinder ChangedBack { get; }
    public StartupService Startup { get; }
    public CleanupService Cleanup { get; }
    public IEnumerable<CleanupTarget> CleanupTargets => CleanupTarget.All;
    public IReadOnlyList<Tweak> Optimizations => Engine.Catalog;
    /// <summary>The built-in presets made for this kind of PC.</summary>
    public IReadOnlyList<Preset> Presets { get; }
    public DeviceInfo Device { get; }

    /// <summary>The first run after Pulse was updated.</summary>
    public bool PulseUpdated { get; }

    /// <summary>The Windows build changed since the last run.</summary>
    public bool WindowsUpdated { get; }

    /// <summary>Saves the settings; one that cannot be written (a run without the rights) is logged and kept for this run.</summary>
    public void SaveSettings()
    {
        try { Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("Settings could not be saved.", ex); }
    }

    /// <summary>Reads the PC and runs every diagnosis check; read only, and throws when a reading fails.</summary>
    public (HardwareSnapshot Hardware, IReadOnlyList<DiagnosticIssue> Issues) Diagnose() =>
        new Diagnostician(_system, Engine, () => Startup.List().Count(e => e.Enabled)).Run();
}
