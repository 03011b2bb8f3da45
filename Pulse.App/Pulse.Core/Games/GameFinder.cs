/*
 * Finds the games on this PC from what their launchers write in the registry: Steam's uninstall
 * entries, GOG's game keys and Epic's install manifests (whose folder the registry names), plus
 * the programs the user added. Hidden paths are left out, each exe is listed once, and only exes
 * that still exist are listed.
 */
using System.Text.Json;
using Pulse.Core.Platform;

namespace Pulse.Core.Games;

/// <summary>A game Pulse can tune. ExePath is full and normalized; Source is "Added by you" or the launcher's name.</summary>
public sealed record GameInfo(string Name, string Source, string ExeName, string ExePath)
{
    internal const string AddedByYou = "Added by you";

    /// <summary>The game at a path, or null when the path is not one.</summary>
    internal static GameInfo? At(string name, string source, string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            return new GameInfo(name, source, Path.GetFileName(full), full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}

public sealed class GameFinder(IRegistry registry)
{
    private static readonly string[] UninstallKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    private static readonly string[] GogKeys = [@"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games"];

    private static readonly string[] EpicKeys =
        [@"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", @"SOFTWARE\Epic Games\EpicGamesLauncher"];

    /// <summary>Programs in a game's folder that are not the game.</summary>
    private static readonly string[] NotTheGame =
        ["unins", "setup", "install", "redist", "prereq", "crash", "report", "helper", "dxsetup"];

    private static readonly EnumerationOptions ExeSearch = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 3,
        IgnoreInaccessible = true,
        MatchCasing = MatchCasing.CaseInsensitive,
    };

    /// <summary>The launchers' games and the added ones, less the hidden ones (ignoring case), each exe once.</summary>
    public IEnumerable<GameInfo> Find(IEnumerable<string> added, IEnumerable<string> hidden)
    {
        var skip = new HashSet<string>(hidden.Select(h => GameInfo.At("", "", h)?.ExePath ?? h), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<GameInfo?> all = Steam().Concat(Gog()).Concat(Epic())
            .Concat(added.Select(p => GameInfo.At(Path.GetFileNameWithoutExtension(p), GameInfo.AddedByYou, p)));
        foreach (GameInfo? game in all)
        {
            if (game is null || skip.Contains(game.ExePath) || !File.Exists(game.ExePath) || !seen.Add(game.ExePath)) continue;
            yield return game;
        }
    }

    private string Text(string key, string name) => registry.Get(RegHive.LocalMachine, key, name)?.Data ?? "";

    /// <summary>Steam registers each installed game as an uninstall entry "Steam App &lt;id&gt;" with its folder.</summary>
    private IEnumerable<GameInfo?> Steam()
    {
        foreach (string root in UninstallKeys)
        {
            foreach (string sub in registry.SubKeys(RegHive.LocalMachine, root)
                .Where(s => s.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)))
            {
                string key = root + @"\" + sub;
                string? exe = MainExe(Text(key, "InstallLocation"));
                if (exe is not null) yield return GameInfo.At(Text(key, "DisplayName"), "Steam", exe);
            }
        }
    }

    /// <summary>GOG keeps one key per game with its name and program.</summary>
    private IEnumerable<GameInfo?> Gog()
    {
        foreach (string root in GogKeys)
        {
            foreach (string sub in registry.SubKeys(RegHive.LocalMachine, root))
            {
                string key = root + @"\" + sub, exe = Text(key, "exe");
                if (exe.Length > 0) yield return GameInfo.At(Text(key, "gameName"), "GOG", exe);
            }
        }
    }

    /// <summary>Epic writes one manifest per game in the data folder its registry key names.</summary>
    private IEnumerable<GameInfo?> Epic()
    {
        foreach (string root in EpicKeys)
        {
            string data = Text(root, "AppDataPath");
            string manifests = data.Length == 0 ? "" : Path.Combine(data, "Manifests");
            if (!Directory.Exists(manifests)) continue;
            foreach (string file in Directory.EnumerateFiles(manifests, "*.item"))
            {
                GameInfo? game = null;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
                    JsonElement m = doc.RootElement;
                    string folder = m.GetProperty("InstallLocation").GetString() ?? "";
                    string exe = m.GetProperty("LaunchExecutable").GetString() ?? "";
                    if (folder.Length > 0 && exe.Length > 0)
                        game = GameInfo.At(m.GetProperty("DisplayName").GetString() ?? "", "Epic Games", Path.Combine(folder, exe));
                }
                catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException or InvalidOperationException)
                {
                    // A manifest the launcher is still writing, or one of another shape: not a game to list.
                }
                yield return game;
            }
        }
    }

    /// <summary>The game's own program in its folder: the largest exe that is not an installer or a helper.</summary>
    private static string? MainExe(string folder)
    {
        if (folder.Length == 0 || !Directory.Exists(folder)) return null;
        return new DirectoryInfo(folder).EnumerateFiles("*.exe", ExeSearch)
            .Where(f => !NotTheGame.Any(w => f.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(f => f.Length)
            .FirstOrDefault()?.FullName;
    }
}
