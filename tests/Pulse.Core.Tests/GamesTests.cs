using Pulse.Core.Games;
using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class GamesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pulse-games-").FullName;
    private readonly MemorySystem _system = new();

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
}
