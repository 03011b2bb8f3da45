using Pulse.Core.Engine;
using Pulse.Core.Platform;
using Pulse.Core.Startup;

namespace Pulse.Core.Tests;

public sealed class StartupTests : OnTempFolder
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// A StartupApproved value the listing reads as disabled. Its bytes after the first let the
    /// tests check that the whole value comes back.
    /// </summary>
    private static readonly byte[] Off = [0x03, 0, 0, 0, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x01];

    public StartupTests()
    {
        IRegistry reg = Machine.Registry;
        reg.Set(RegHive.CurrentUser, Run, "Chat", RegValue.FromText(@"C:\Chat\chat.exe --tray"));
        reg.Set(RegHive.CurrentUser, Approved + "Run", "Chat", RegValue.FromBinary(Off));
        reg.Set(RegHive.LocalMachine, Run, "Audio", RegValue.FromText(@"C:\Audio\panel.exe"));
        // Audio's approved value lists as enabled, and Updater and Sync, which have none, list as
        // enabled too.
        reg.Set(RegHive.LocalMachine, Approved + "Run", "Audio", RegValue.FromBinary([0x02, 0, 0, 0]));
        reg.Set(RegHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Updater",
            RegValue.FromExpandText(@"%ProgramFiles%\Updater\up.exe"));
        Machine.UserStartupFolder = Path.GetDirectoryName(Put("user/Notes.lnk"))!;
        // desktop.ini in the user folder does not appear in the listing.
        Put("user/desktop.ini");
        Machine.CommonStartupFolder = Path.GetDirectoryName(Put("common/Sync.lnk"))!;
        // Folder entries are approved under StartupFolder by their file name, extension included.
        reg.Set(RegHive.CurrentUser, Approved + "StartupFolder", "Notes.lnk", RegValue.FromBinary(Off));
    }

    [Fact]
    public void ListsKeysAndFoldersWithTheirApprovedState()
    {
        // Sorting by name fixes the order for the tuples below. Folder shortcuts are listed
        // without .lnk.
        var entries = new StartupService(Machine).List().OrderBy(e => e.Name).ToList();

        Assert.Equal(
            [("Audio", true, StartupSource.MachineRunKey), ("Chat", false, StartupSource.UserRunKey),
             ("Notes", false, StartupSource.UserStartupFolder), ("Sync", true, StartupSource.CommonStartupFolder),
             ("Updater", true, StartupSource.MachineRunKey32)],
            entries.Select(e => (e.Name, e.Enabled, e.Source)));
        Assert.Equal(@"C:\Chat\chat.exe --tray", entries[1].Command);
        // Ids stay the same across two separate listings.
        Assert.Equal(entries.Select(e => e.Id), new StartupService(Machine).List().OrderBy(e => e.Name).Select(e => e.Id));
    }

    [Fact]
    public void OffThenOnPutsTheExactValueBackAndOnRecordsWhatWindowsHad()
    {
        var startup = new StartupService(Machine);
        var engine = new OptimizationEngine(Machine, new ChangeJournal(Path.Combine(Root, "journal.json")));

        foreach (string name in new[] { "Audio", "Updater" })
        {
            StartupEntry entry = startup.List().Single(e => e.Name == name);
            // Machine Run entries are approved under Run and 32-bit ones under Run32. Updater has
            // no value there, so before is null for it.
            string key = Approved + (entry.Source == StartupSource.MachineRunKey ? "Run" : "Run32");
            RegValue? before = Machine.Registry.Get(RegHive.LocalMachine, key, name);

            Assert.True(engine.RunJournaled("startup", entry.Id, "Startup off: " + name,
                rec => startup.SetEnabled(entry, false, rec)).Success);
            Assert.False(startup.List().Single(e => e.Name == name).Enabled);
            // The journal's first registry undo step holds the value that was there before, which
            // is null for Updater.
            Assert.Equal(before, engine.Journal.ActiveFor("startup", entry.Id)!.Steps.OfType<RegistryUndo>().First().Previous);

            // Reverting puts back exactly that value, or its absence, and leaves no active change
            // set for the entry.
            Assert.True(engine.RevertChangeSet(engine.Journal.ActiveFor("startup", entry.Id)!.Id).Success);
            Assert.Equal(before, Machine.Registry.Get(RegHive.LocalMachine, key, name));
            Assert.True(startup.List().Single(e => e.Name == name).Enabled);
            Assert.Null(engine.Journal.ActiveFor("startup", entry.Id));
        }

        // Turning on a folder entry Windows had off: its value goes by the file's name, and the record keeps the off bytes.
        StartupEntry notes = startup.List().Single(e => e.Name == "Notes");
        Assert.True(engine.RunJournaled("startup", notes.Id, "Startup on: Notes", rec => startup.SetEnabled(notes, true, rec)).Success);
        Assert.True(startup.List().Single(e => e.Name == "Notes").Enabled);
        // The recorded value is the whole Off array, not just its first byte.
        Assert.Equal(RegValue.FromBinary(Off), engine.Journal.ActiveFor("startup", notes.Id)!.Steps.OfType<RegistryUndo>().First().Previous);
    }

    [Fact]
    public void UndoingOneOffUnderAKeyPulseCreatedLeavesTheOthersValue()
    {
        // A second 32-bit Run entry, so that two entries share the Run32 approved key.
        Machine.Registry.Set(RegHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Helper",
            RegValue.FromText(@"C:\Helper\helper.exe"));
        var startup = new StartupService(Machine);
        var engine = new OptimizationEngine(Machine, new ChangeJournal(Path.Combine(Root, "journal.json")));
        StartupEntry Entry(string name) => startup.List().Single(e => e.Name == name);
        void Off(string name) => Assert.True(engine.RunJournaled("startup", Entry(name).Id, "Startup off: " + name,
            rec => startup.SetEnabled(Entry(name), false, rec)).Success);

        // Both off under the Run32 key the first one created, then everything reverted: the key is gone again.
        Off("Updater");
        Off("Helper");
        Assert.All(engine.RevertAll().Results, r => Assert.True(r.Success));
        Assert.False(Machine.Registry.KeyExists(RegHive.LocalMachine, Approved + "Run32"));
        Assert.True(Entry("Helper").Enabled && Entry("Updater").Enabled);

        // The one whose set created the key back on: the other's value and set stay.
        Off("Updater");
        Off("Helper");
        // Updater's set created the Run32 key, yet reverting it must keep the key, because
        // Helper's value and active change set still depend on it.
        Assert.True(engine.RevertChangeSet(engine.Journal.ActiveFor("startup", Entry("Updater").Id)!.Id).Success);
        Assert.True(Entry("Updater").Enabled);
        Assert.False(Entry("Helper").Enabled);
        Assert.NotNull(engine.Journal.ActiveFor("startup", Entry("Helper").Id));
    }
}
