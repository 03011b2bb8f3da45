/*
 * Checks how OptimizationEngine applies and reverts tweaks and journaled actions on a fresh
 * MemorySystem, with a journal file in a temp folder for each test. A License built from a
 * delegate decides whether Pro tweaks are allowed. Each change goes into the ChangeJournal as a
 * ChangeSet of undo steps; reverting runs those steps and marks the set inactive without removing
 * it. RunJournaled runs a recorder callback and rolls everything back if any step fails. The last
 * tests cover reloading the journal from disk, ChangedBackFinder spotting values changed behind
 * Pulse's back, revert order and a change that cannot be undone.
 */
using Pulse.Core.Engine;
using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

// Names come through L, so these do not run while another test switches the language.
[Collection("language")]
public sealed class EngineTests : IDisposable
{
    private const string Desktop = @"Control Panel\Desktop";
    private const string Mouse = @"Control Panel\Mouse";
    private static readonly License Free = new(() => false);
    private static readonly License Pro = new(() => true);

    private readonly string _dir = Directory.CreateTempSubdirectory("pulse-engine-").FullName;
    private readonly MemorySystem _pc = new();
    private readonly OptimizationEngine _engine;

    /// <summary>
    /// Built per test instance, so each test starts with an empty journal on its own file.
    /// </summary>
    public EngineTests() => _engine = new OptimizationEngine(_pc, new ChangeJournal(JournalFile));

    private string JournalFile => Path.Combine(_dir, "journal.json");

    public void Dispose() => Directory.Delete(_dir, true);

    private RegValue? Reg(string key, string name) => _pc.Registry.Get(RegHive.CurrentUser, key, name);

    /// <summary>
    /// Find returns null for an unknown id, hence the `!`; the state comes from reading the system
    /// now.
    /// </summary>
    private TweakState StateOf(string id) => _engine.GetStatus(_engine.Find(id)!).State;

    [Fact]
    public void AppliedTweakRevertsToTheEarlierValuesExactly()
    {
        RegValue mask = RegValue.FromBinary([0x9E, 0x3E, 0x07, 0x80]);
        _pc.Registry.Set(RegHive.CurrentUser, Desktop, "UserPreferencesMask", mask);
        _pc.Registry.Set(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", RegValue.FromDword(1));

        // The asserted mask differs from the starting one only in its first byte, so the revert
        // has to restore the exact original bytes.
        BatchResult applied = _engine.Apply(["sys.visualfx"], Free, createRestorePoint: false);

        Assert.True(applied.Results.Single().Success);
        Assert.Equal(TweakState.Applied, StateOf("sys.visualfx"));
        Assert.Equal(RegValue.FromBinary([0x90, 0x3E, 0x07, 0x80]), Reg(Desktop, "UserPreferencesMask"));
        ChangeSet set = _engine.Journal.All.Single();
        Assert.Equal(("tweak", "sys.visualfx", "Reduce animations and transparency"), (set.Kind, set.RefId, set.Title));
        // Applying created the WindowMetrics key, and the CreatedKeyUndo step is what deletes it
        // again on revert.
        Assert.Contains(set.Steps, s => s is CreatedKeyUndo { Key: @"Control Panel\Desktop\WindowMetrics" });
        Assert.Contains(set.Steps, s => s is RegistryPartUndo);

        BatchResult reverted = _engine.Revert(["sys.visualfx"]);

        Assert.True(reverted.Results.Single().Success);
        Assert.Equal(mask, Reg(Desktop, "UserPreferencesMask"));
        Assert.Equal(RegValue.FromDword(1), Reg(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency"));
        Assert.False(_pc.Registry.KeyExists(RegHive.CurrentUser, @"Control Panel\Desktop\WindowMetrics"));
        // Revert keeps the very same set object in the journal and only marks it inactive.
        Assert.Same(set, _engine.Journal.All.Single());
        Assert.False(set.IsActive);
        Assert.Equal(TweakState.Inactive, StateOf("sys.visualfx"));
    }

    [Fact]
    public void AlreadyOnTweakTurnsOffToTheWindowsDefaultOnlyWhenThatIsKnown()
    {
        foreach (string name in new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" })
            _pc.Registry.Set(RegHive.CurrentUser, Mouse, name, RegValue.FromText("0"));
        // Values already at the tweak's "on" state before Pulse touched them read as Active, not
        // Applied.
        Assert.Equal(TweakState.Active, StateOf("input.mouseaccel"));

        Assert.True(_engine.Revert(["input.mouseaccel"]).Results.Single().Success);

        ChangeSet set = _engine.Journal.All.Single();
        // With no set of its own to undo, turning off writes the known Windows defaults (1, 6, 10)
        // as a new "restore" set.
        Assert.Equal(("restore", "Windows default: Turn off mouse acceleration"), (set.Kind, set.Title));
        Assert.Equal(["1", "6", "10"], new[] { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" }.Select(n => Reg(Mouse, n)!.Data));
        Assert.Equal(TweakState.Inactive, StateOf("input.mouseaccel"));

        // A plan that was on before Pulse has no one "off" to go back to.
        _pc.Plans[PowerGuids.Ultimate].Hidden = false;
        _pc.Active = PowerGuids.Ultimate;
        TweakStatus ultimate = _engine.GetStatus(_engine.Find("power.ultimate")!);
        Assert.Equal((TweakState.Active, false), (ultimate.State, ultimate.CanTurnOff));
        Assert.False(_engine.Revert(["power.ultimate"]).Results.Single().Success);
        Assert.Equal(PowerGuids.Ultimate, _pc.Active);
    }

    [Fact]
    public void PartlySetTweakIsFinishedOrTurnedOffAndARepairReadsWindowsOwnOnValuesAsOn()
    {
        _pc.Registry.Set(RegHive.CurrentUser, Mouse, "MouseSpeed", RegValue.FromText("0"));
        // Only one of the three mouse values is at the "on" state, which reads as Partial.
        Assert.Equal(TweakState.Partial, StateOf("input.mouseaccel"));
        Assert.True(_engine.Revert(["input.mouseaccel"]).Results.Single().Success);
        Assert.Equal(("1", TweakState.Inactive), (Reg(Mouse, "MouseSpeed")!.Data, StateOf("input.mouseaccel")));

        _pc.Registry.Set(RegHive.CurrentUser, Mouse, "MouseSpeed", RegValue.FromText("0"));
        Assert.True(_engine.Apply(["input.mouseaccel"], Free, false).Results.Single().Success);
        Assert.Equal(TweakState.Applied, StateOf("input.mouseaccel"));
        // MouseSpeed is already at 0, and the new set records 2 steps for the three mouse values.
        Assert.Equal(2, _engine.Journal.All[^1].Steps.Count);

        // Microsoft's own "mitigations on" (0 under mask 3) is on; scripts' 3 under mask 3 is off.
        const string memory = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        _pc.Registry.Set(RegHive.LocalMachine, memory, "FeatureSettingsOverride", RegValue.FromDword(0));
        _pc.Registry.Set(RegHive.LocalMachine, memory, "FeatureSettingsOverrideMask", RegValue.FromDword(3));
        // Override 0 under mask 3 counts as on; override 3 under mask 3 counts as off, and
        // applying writes 0 back.
        Assert.Equal(TweakState.Active, StateOf("repair.mitigations"));
        _pc.Registry.Set(RegHive.LocalMachine, memory, "FeatureSettingsOverride", RegValue.FromDword(3));
        Assert.Equal(TweakState.Inactive, StateOf("repair.mitigations"));
        Assert.True(_engine.Apply(["repair.mitigations"], Free, false).Results.Single().Success);
        Assert.Equal(RegValue.FromDword(0), _pc.Registry.Get(RegHive.LocalMachine, memory, "FeatureSettingsOverride"));
    }

    [Fact]
    public void ProTweakIsRefusedOnFreeAndAppliedOnPro()
    {
        // An empty batch makes no restore point even when one is asked for.
        Assert.Null(_engine.Apply([], Free, createRestorePoint: true).RestorePoint);

        BatchResult free = _engine.Apply(["power.ultimate"], Free, createRestorePoint: true);

        // A Free license refuses the Pro tweak before anything is done: no restore point, no set
        // and no plan change.
        Assert.Equal(1, free.Failed);
        Assert.Null(free.RestorePoint);
        Assert.Empty(_engine.Journal.All);
        Assert.Equal(PowerGuids.Balanced, _pc.Active);

        BatchResult pro = _engine.Apply(["power.ultimate"], Pro, createRestorePoint: true);

        // On Pro the restore point is made first; the tweak then switches to a new scheme rather
        // than to Balanced, and reverting deletes that scheme again.
        Assert.True(pro.RestorePoint!.Created);
        Assert.Single(_pc.RestorePoints);
        Guid copy = _pc.Active;
        Assert.NotEqual(PowerGuids.Balanced, copy);
        Assert.Equal(TweakState.Applied, StateOf("power.ultimate"));
        Assert.True(_engine.RevertAll().Results.Single().Success);
        Assert.Equal(PowerGuids.Balanced, _pc.Active);
        Assert.DoesNotContain(copy, _pc.Schemes);
    }

    [Fact]
    public void FailingJournaledActionLeavesNothingChanged()
    {
        _pc.Services["SysMain"] = ServiceStart.Automatic;
        _pc.Screens.Add(new MemoryDisplay(@"\\.\DISPLAY1", 60, 60, 144));

        // The last step asks for 75 Hz, which fails, so the four earlier changes must be rolled
        // back and nothing journaled.
        OperationResult r = _engine.RunJournaled("startup", "app", "Startup off: App", rec =>
        {
            rec.SetValue(RegHive.CurrentUser, @"Software\Pulse Test\Deep", "On", RegValue.FromDword(1));
            rec.SetServiceStart("SysMain", ServiceStart.Disabled);
            rec.SetHibernate(false);
            rec.SetRefreshRate(@"\\.\DISPLAY1", 144);
            rec.SetRefreshRate(@"\\.\DISPLAY1", 75);
        });

        Assert.False(r.Success);
        Assert.Contains("75 Hz", r.Message);
        // Even the parent key "Software\Pulse Test", which the first step created, is gone.
        Assert.False(_pc.Registry.KeyExists(RegHive.CurrentUser, @"Software\Pulse Test"));
        Assert.Equal((ServiceStart.Automatic, true, 60), (_pc.Services["SysMain"], _pc.Hibernate, _pc.Screens[0].CurrentHz));
        Assert.Empty(_engine.Journal.All);
    }

    [Fact]
    public void JournalRoundTripsEveryStepAndSetsAsideAnUnreadableFile()
    {
        _pc.Services["SysMain"] = ServiceStart.Automatic;
        _pc.Plans[PowerGuids.Balanced].Values[(PowerGuids.SubUsb, PowerGuids.UsbSelectiveSuspend)] = (1, 1);
        _pc.Screens.Add(new MemoryDisplay(@"\\.\DISPLAY1", 60, 60, 144));
        _pc.Registry.Set(RegHive.CurrentUser, Desktop, "UserPreferencesMask", RegValue.FromBinary([0x9E]));
        _pc.Registry.Set(RegHive.CurrentUser, Mouse, "Lines", RegValue.FromMulti(["a", "b"]));
        // Five tweaks, then two more, then one game action: 8 sets in all, with their steps spread
        // over 9 step types.
        _engine.Apply(["sys.visualfx", "input.usbsuspend", "gpu.refresh", "storage.hibernate", "win.classicmenu"], Pro, false);
        _engine.Apply(["bg.sysmain", "power.ultimate"], Pro, false);
        _engine.RunJournaled("game", "g", "Game: fast graphics", rec => rec.SetValue(RegHive.CurrentUser, Mouse, "Lines", RegValue.FromMulti(["c"])));
        _engine.RevertChangeSet(_engine.Journal.All[0].Id);

        var reread = new ChangeJournal(JournalFile);

        Assert.Equal(8, _engine.Journal.All.Count);
        Assert.Equal(_engine.Journal.All.Select(s => (s.Id, s.Kind, s.RefId, s.Title, s.AppliedAt, s.RevertedAt)),
            reread.All.Select(s => (s.Id, s.Kind, s.RefId, s.Title, s.AppliedAt, s.RevertedAt)));
        Assert.Equal(_engine.Journal.All.SelectMany(s => s.Steps), reread.All.SelectMany(s => s.Steps));
        Assert.Equal(9, reread.All.SelectMany(s => s.Steps).Select(s => s.GetType()).Distinct().Count());
        // An active set writes RevertedAt explicitly as null instead of leaving it out.
        Assert.Contains("\"RevertedAt\": null", File.ReadAllText(JournalFile));

        // An engine built on the reloaded journal can undo everything, which shows the steps
        // survive the round trip through the file.
        Assert.Equal(0, new OptimizationEngine(_pc, reread).RevertAll().Failed);
        Assert.Equal(["a", "b"], Reg(Mouse, "Lines")!.AsMulti());
        Assert.Equal((ServiceStart.Automatic, true, 60, PowerGuids.Balanced), (_pc.Services["SysMain"], _pc.Hibernate, _pc.Screens[0].CurrentHz, _pc.Active));

        // A journal that cannot be parsed loads as empty and is renamed with ".unreadable-"
        // followed by eight digits, a dash and six digits.
        File.WriteAllText(JournalFile, "[{ not json");
        Assert.Empty(new ChangeJournal(JournalFile).All);
        Assert.False(File.Exists(JournalFile));
        Assert.Matches(@"journal\.json\.unreadable-\d{8}-\d{6}$", Directory.GetFiles(_dir).Single());
    }

    [Fact]
    public void ValueChangedBehindPulsesBackIsFoundAndSetAgain()
    {
        // The finder compares each active journaled change with the value now on the system.
        var finder = new ChangedBackFinder(_engine);
        const string bar = @"Software\Microsoft\GameBar";
        _pc.Registry.Set(RegHive.CurrentUser, bar, "AutoGameModeEnabled", RegValue.FromDword(0));
        _engine.Apply(["gpu.gamemode"], Free, false);
        _engine.RunJournaled("startup", "steam", "Startup off: Steam", rec =>
            rec.SetValue(RegHive.CurrentUser, "Run", "Steam", RegValue.FromBinary([3])));
        // Straight after applying, every value still matches, so nothing is reported.
        Assert.Empty(finder.Find(Free, []));

        // Game Mode is set back to 0 and the Run entry is deleted, both outside Pulse.
        _pc.Registry.Set(RegHive.CurrentUser, bar, "AutoGameModeEnabled", RegValue.FromDword(0));
        _pc.Registry.Delete(RegHive.CurrentUser, "Run", "Steam");

        IReadOnlyList<ChangedBack> back = finder.Find(Free, []);
        Assert.Equal(["Game Mode", "Steam starting with Windows"], back.Select(b => b.Name));
        // The second argument lists keys to leave out, so passing one change's Key leaves only the
        // other.
        Assert.Single(finder.Find(Free, [ChangedBackFinder.Key(back[1].Change)]));

        // SetAgain writes the values again and asks for a restore point first.
        var (results, restore) = finder.SetAgain(back, Free, createRestorePoint: true);

        Assert.All(results, r => Assert.True(r.Result.Success));
        Assert.True(restore!.Created);
        Assert.Equal(RegValue.FromDword(1), Reg(bar, "AutoGameModeEnabled"));
        Assert.Empty(finder.Find(Free, []));
        Assert.Equal(0, _engine.RevertAll().Failed);
        // RevertAll still returns Game Mode to the 0 that was there before Pulse, so setting a
        // value again keeps the original before-value.
        Assert.Equal(RegValue.FromDword(0), Reg(bar, "AutoGameModeEnabled"));
    }

    [Fact]
    public void RevertAllUndoesNewestFirst()
    {
        // Two sets write the same value, 1 and then 2; the first one also creates the key.
        foreach (int value in new[] { 1, 2 })
            _engine.RunJournaled("game", "g", "Game: cpu priority", rec =>
                rec.SetValue(RegHive.LocalMachine, @"Software\Pulse Test", "Priority", RegValue.FromDword(value)));
        IReadOnlyList<ChangeSet> sets = _engine.Journal.All;

        BatchResult all = _engine.RevertAll();

        // The results come newest first, so the older set's undo runs last and removes the key it
        // created.
        Assert.Equal([sets[1].Id, sets[0].Id], all.Results.Select(r => r.Id));
        Assert.False(_pc.Registry.KeyExists(RegHive.LocalMachine, @"Software\Pulse Test"));
        Assert.All(sets, s => Assert.False(s.IsActive));
    }

    [Fact]
    public void AChangeThatCannotBeUndoneStaysActiveAndTheBatchSaysWhy()
    {
        _pc.Screens.Add(new MemoryDisplay(@"\\.\DISPLAY1", 60, 60, 144));
        _engine.RunJournaled("display", @"\\.\DISPLAY1", "Refresh rate: 144 Hz", rec => rec.SetRefreshRate(@"\\.\DISPLAY1", 144));
        _engine.RunJournaled("game", "g", "Game: cpu priority", rec =>
            rec.SetValue(RegHive.CurrentUser, @"Software\Pulse Test", "Priority", RegValue.FromDword(1)));
        IReadOnlyList<ChangeSet> sets = _engine.Journal.All;
        // Removing the display leaves nothing to set back, so that set's undo must fail.
        _pc.Screens.Clear();

        BatchResult all = _engine.RevertAll();

        Assert.Equal(1, all.Failed);
        Assert.Contains("DISPLAY1", all.Results.Single(r => !r.Success).Message);
        // The failed set stays active while the other one is reverted; reverting an inactive set
        // again succeeds with Skipped set.
        Assert.Equal((true, false), (sets[0].IsActive, sets[1].IsActive));
        Assert.True(_engine.RevertChangeSet(sets[1].Id) is { Success: true, Skipped: true });
    }
}
