using Pulse.Core.Engine;
using Pulse.Core.Platform;
using Pulse.Core.Startup;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class StartupTests : IDisposable
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private static readonly byte[] Off = [0x03, 0, 0, 0, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x01];

    private readonly string _root = Directory.CreateTempSubdirectory("pulse-startup-").FullName;
    private readonly MemorySystem _system = new();

    public StartupTests()
    {
        IRegistry reg = _system.Registry;
        reg.Set(RegHive.CurrentUser, Run, "Chat", RegValue.FromText(@"C:\Chat\chat.exe --tray"));
        reg.Set(RegHive.CurrentUser, Approved + "Run", "Chat", RegValue.FromBinary(Off));
        reg.Set(RegHive.LocalMachine, Run, "Audio", RegValue.FromText(@"C:\Audio\panel.exe"));
        reg.Set(RegHive.LocalMachine, Approved + "Run", "Audio", RegValue.FromBinary([0x02, 0, 0, 0]));
        reg.Set(RegHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Updater",
            RegValue.FromExpandText(@"%ProgramFiles%\Updater\up.exe"));
        _system.UserStartupFolder = Directory.CreateDirectory(Path.Combine(_root, "user")).FullName;
        _system.CommonStartupFolder = Directory.CreateDirectory(Path.Combine(_root, "common")).FullName;
        File.WriteAllText(Path.Combine(_root, "user", "Notes.lnk"), "");
        File.WriteAllText(Path.Combine(_root, "user", "desktop.ini"), "");
        File.WriteAllText(Path.Combine(_root, "common", "Sync.lnk"), "");
        reg.Set(RegHive.CurrentUser, Approved + "StartupFolder", "Notes.lnk", RegValue.FromBinary(Off));
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ListsKeysAndFoldersWithTheirApprovedState()
    {
        var entries = new StartupService(_system).List().OrderBy(e => e.Name).ToList();

        Assert.Equal(
            [("Audio", true, StartupSource.MachineRunKey), ("Chat", false, StartupSource.UserRunKey),
             ("Notes", false, StartupSource.UserStartupFolder), ("Sync", true, StartupSource.CommonStartupFolder),
             ("Updater", true, StartupSource.MachineRunKey32)],
            entries.Select(e => (e.Name, e.Enabled, e.Source)));
        Assert.Equal(@"C:\Chat\chat.exe --tray", entries[1].Command);
        Assert.Equal(entries.Select(e => e.Id), new StartupService(_system).List().OrderBy(e => e.Name).Select(e => e.Id));
    }

    [Fact]
    public void OffThenOnPutsTheExactValueBackAndLeavesNoActiveSet()
    {
        var startup = new StartupService(_system);
        var engine = new OptimizationEngine(_system, new ChangeJournal(Path.Combine(_root, "journal.json")));

        foreach (string name in new[] { "Audio", "Updater" })
        {
            StartupEntry entry = startup.List().Single(e => e.Name == name);
            string key = Approved + (entry.Source == StartupSource.MachineRunKey ? "Run" : "Run32");
            RegValue? before = _system.Registry.Get(RegHive.LocalMachine, key, name);

            Assert.True(engine.RunJournaled("startup", entry.Id, "Startup off: " + name,
                rec => startup.SetEnabled(entry, false, rec)).Success);
            Assert.False(startup.List().Single(e => e.Name == name).Enabled);
            Assert.Equal(before, engine.Journal.ActiveFor("startup", entry.Id)!.Steps.OfType<RegistryUndo>().First().Previous);

            Assert.True(engine.RevertChangeSet(engine.Journal.ActiveFor("startup", entry.Id)!.Id).Success);
            Assert.Equal(before, _system.Registry.Get(RegHive.LocalMachine, key, name));
            Assert.True(startup.List().Single(e => e.Name == name).Enabled);
            Assert.Null(engine.Journal.ActiveFor("startup", entry.Id));
        }
    }
}
