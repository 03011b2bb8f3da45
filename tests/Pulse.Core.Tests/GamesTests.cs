using Pulse.Core.Engine;
using Pulse.Core.Games;
using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class GamesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pulse-games-").FullName;
    private readonly MemorySystem _system = new();

    private static readonly License Pro = new(() => true);

    public void Dispose() => Directory.Delete(_root, true);

    private string Exe(string relative, int bytes = 1)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void FindsLauncherAndAddedGamesLessHiddenMissingAndRepeated()
    {
        IRegistry reg = _system.Registry;
        const string steam = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 620";
        Exe("steam/Portal/unins000.exe", 900);
        string portal = Exe("steam/Portal/bin/portal2.exe", 500);
        reg.Set(RegHive.LocalMachine, steam, "DisplayName", RegValue.FromText("Portal 2"));
        reg.Set(RegHive.LocalMachine, steam, "InstallLocation", RegValue.FromText(Path.Combine(_root, "steam/Portal")));
        string witcher = Exe("gog/Witcher/witcher3.exe");
        reg.Set(RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\GOG.com\Games\1", "gameName", RegValue.FromText("The Witcher 3"));
        reg.Set(RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\GOG.com\Games\1", "exe", RegValue.FromText(witcher));
        reg.Set(RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\GOG.com\Games\2", "exe", RegValue.FromText(Path.Combine(_root, "gone.exe")));
        string hidden = Exe("epic/Racer/racer.exe");
        reg.Set(RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", "AppDataPath",
            RegValue.FromText(Path.Combine(_root, "epicdata")));
        Directory.CreateDirectory(Path.Combine(_root, "epicdata/Manifests"));
        File.WriteAllText(Path.Combine(_root, "epicdata/Manifests/a.item"),
            $$"""{"DisplayName":"Racer","InstallLocation":"{{Path.Combine(_root, "epic").Replace("\\", "\\\\")}}","LaunchExecutable":"Racer/racer.exe"}""");
        string mine = Exe("mine/Indie.exe");

        var games = new GameFinder(reg).Find([mine, witcher, mine], [hidden.ToUpperInvariant()]).ToList();

        Assert.Equal(
            [new GameInfo("Portal 2", "Steam", "portal2.exe", portal), new GameInfo("The Witcher 3", "GOG", "witcher3.exe", witcher),
             new GameInfo("Indie", "Added by you", "Indie.exe", mine)],
            games);
    }

    private (GameTuner Tuner, ChangeJournal Journal, GameInfo Game) Tuner()
    {
        var engine = new OptimizationEngine(_system, new ChangeJournal(Path.Combine(_root, "journal.json")));
        return (new GameTuner(engine), engine.Journal, new GameInfo("Portal 2", "Steam", "portal2.exe", Exe("portal2.exe")));
    }

    [Fact]
    public void ASettingPulseTurnedOnGoesBackWhenTurnedOffAndFreeCannotTurnOneOn()
    {
        var (tuner, journal, game) = Tuner();
        const string gpu = @"Software\Microsoft\DirectX\UserGpuPreferences";
        _system.Registry.Set(RegHive.CurrentUser, gpu, game.ExePath, RegValue.FromText("SwapEffectUpgradeEnable=1;"));

        Assert.False(tuner.Set(game, GameSettingId.CpuPriority, true, new License(() => false)).Success);
        Assert.False(tuner.GetStatus(game, GameSettingId.CpuPriority).IsOn);

        Assert.True(tuner.Set(game, GameSettingId.GpuPreference, true, Pro).Success);
        Assert.Equal(new GameSettingStatus(GameSettingId.GpuPreference, true, null, true), tuner.GetStatus(game)[0]);
        Assert.Equal("SwapEffectUpgradeEnable=1;GpuPreference=2;", _system.Registry.Get(RegHive.CurrentUser, gpu, game.ExePath)!.Data);
        Assert.Equal("Portal 2: fast graphics", journal.All.Single().Title);

        Assert.True(tuner.Set(game, GameSettingId.GpuPreference, false, Pro).Success);
        Assert.Equal("SwapEffectUpgradeEnable=1;", _system.Registry.Get(RegHive.CurrentUser, gpu, game.ExePath)!.Data);
        Assert.DoesNotContain(journal.All, s => s.IsActive);
    }

    [Fact]
    public void TurningOffWhatWasOnBeforeIsRecordedAndMachineWideIsBlocked()
    {
        var (tuner, journal, game) = Tuner();
        const string layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        RegValue before = RegValue.FromText("~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE");
        _system.Registry.Set(RegHive.CurrentUser, layers, game.ExePath, before);
        Assert.Equal(new GameSettingStatus(GameSettingId.FullscreenOptimizationsOff, true, null, false), tuner.GetStatus(game)[2]);

        Assert.True(tuner.Set(game, GameSettingId.FullscreenOptimizationsOff, false, new License(() => false)).Success);
        Assert.Equal("~ RUNASADMIN", _system.Registry.Get(RegHive.CurrentUser, layers, game.ExePath)!.Data);
        Assert.Equal("Turned off: Portal 2: unoptimized fullscreen", journal.All.Single().Title);
        Assert.True(tuner.Set(game, GameSettingId.FullscreenOptimizationsOff, true, Pro).Success);
        Assert.Equal(before, _system.Registry.Get(RegHive.CurrentUser, layers, game.ExePath));
        Assert.DoesNotContain(journal.All, s => s.IsActive);

        _system.Registry.Set(RegHive.LocalMachine, layers, game.ExePath, RegValue.FromText("~ DISABLEDXMAXIMIZEDWINDOWEDMODE"));
        Assert.NotNull(tuner.GetStatus(game, GameSettingId.FullscreenOptimizationsOff).Blocked);
        Assert.False(tuner.Set(game, GameSettingId.FullscreenOptimizationsOff, false, Pro).Success);
    }
}
