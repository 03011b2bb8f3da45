/*
 * The three per-game settings Pulse changes, each one a value Windows itself keeps per program:
 * the graphics card preference (HKCU DirectX UserGpuPreferences, by exe path), the CPU priority
 * (Image File Execution Options\<exe name>\PerfOptions, CpuPriorityClass 3 = high) and fullscreen
 * optimizations off (HKCU AppCompatFlags\Layers, DISABLEDXMAXIMIZEDWINDOWEDMODE, by exe path).
 * Every change is journaled as kind "game", titled "<Game>: <setting>"; turning off a setting
 * Windows had on before is titled "Turned off: <Game>: <setting>". Undoing one reverts its set.
 */
using Pulse.Core.Engine;
using Pulse.Core.Platform;

namespace Pulse.Core.Games;

/// <summary>The settings, numbered as the Games page's columns.</summary>
public enum GameSettingId { GpuPreference = 0, CpuPriority = 1, FullscreenOptimizationsOff = 2 }

/// <summary>One setting of one game: whether it is on, why it cannot be changed (translated), and whether Pulse turned it on.</summary>
public sealed record GameSettingStatus(GameSettingId Id, bool IsOn, string? Blocked, bool ByPulse);

public sealed class GameTuner(OptimizationEngine engine)
{
    private const string Kind = "game";
    private const string TurnedOff = "Turned off: ";
    /// <summary>Where Windows keeps each program's graphics preference, and its global one.</summary>
    internal const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const string NoFullscreenOptimizations = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    /// <summary>What "Set up all" turns on: the two that help any game.</summary>
    public static IReadOnlySet<GameSettingId> Recommended { get; } =
        new HashSet<GameSettingId> { GameSettingId.GpuPreference, GameSettingId.CpuPriority };

    /// <summary>The setting's English name, as the page's column titles.</summary>
    public static string Name(GameSettingId id) => id switch
    {
        GameSettingId.GpuPreference => "Fast graphics",
        GameSettingId.CpuPriority => "CPU priority",
        _ => "Unoptimized fullscreen",
    };

    /// <summary>One status per setting, in enum order.</summary>
    public IReadOnlyList<GameSettingStatus> GetStatus(GameInfo game) =>
        Enum.GetValues<GameSettingId>().Select(id => GetStatus(game, id)).ToList();

    public GameSettingStatus GetStatus(GameInfo game, GameSettingId id)
    {
        IRegistry reg = engine.System.Registry;
        var (hive, key, name) = Place(game, id);
        bool on = IsOn(id, reg.Get(hive, key, name));
        // Set for every user of the PC: this user's switch cannot take it away.
        string? blocked = id == GameSettingId.FullscreenOptimizationsOff
            && IsOn(id, reg.Get(RegHive.LocalMachine, LayersKey, game.ExePath))
            ? L.T("Set for every user of this PC, outside Pulse. It can only be changed there.")
            : null;
        ChangeSet? set = engine.Journal.ActiveFor(Kind, RefId(game, id));
        bool byPulse = on && set is not null && !set.Title.StartsWith(TurnedOff, StringComparison.Ordinal);
        return new GameSettingStatus(id, on || blocked is not null, blocked, byPulse);
    }

    /// <summary>
    /// Turns a setting on (Pro only) or off. Undoing a change Pulse recorded reverts that record,
    /// so the value comes back exactly; anything else is a new record.
    /// </summary>
    public OperationResult Set(GameInfo game, GameSettingId id, bool on, License license)
    {
        string refId = RefId(game, id);
        string title = $"{game.Name}: {Name(id).ToLowerInvariant()}";
        if (on && !license.IsPro) return OperationResult.Fail(refId, L.T("Needs Pulse Pro."));
        if (GetStatus(game, id).Blocked is { } blocked) return OperationResult.Fail(refId, blocked);

        // The newest active record that turning this way undoes: "Turned off" ones when turning on, Pulse's own when turning off.
        ChangeSet? undoable() => engine.Journal.ActiveFor(Kind, refId) is { } set
            && set.Title.StartsWith(TurnedOff, StringComparison.Ordinal) == on ? set : null;
        while (undoable() is { } set)
        {
            OperationResult reverted = engine.RevertChangeSet(set.Id);
            if (!reverted.Success || GetStatus(game, id).IsOn == on) return reverted;
        }
        if (GetStatus(game, id).IsOn == on) return OperationResult.Skip(refId, L.T("Nothing needed changing."));

        var (hive, key, name) = Place(game, id);
        return engine.RunJournaled(Kind, refId, on ? title : TurnedOff + title,
            rec => rec.SetValue(hive, key, name, Turned(id, rec.System.Registry.Get(hive, key, name), on)));
    }

    private static string RefId(GameInfo game, GameSettingId id) => $"{id}:{game.ExePath}";

    private static (RegHive Hive, string Key, string Name) Place(GameInfo game, GameSettingId id) => id switch
    {
        GameSettingId.GpuPreference => (RegHive.CurrentUser, GpuKey, game.ExePath),
        GameSettingId.CpuPriority => (RegHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + game.ExeName + @"\PerfOptions", "CpuPriorityClass"),
        _ => (RegHive.CurrentUser, LayersKey, game.ExePath),
    };

    private static bool IsOn(GameSettingId id, RegValue? value) => value is not null && id switch
    {
        GameSettingId.GpuPreference => Fields(value).Contains("GpuPreference=2", StringComparer.OrdinalIgnoreCase),
        GameSettingId.CpuPriority => value.AsNumber() == 3,
        _ => Flags(value).Contains(NoFullscreenOptimizations, StringComparer.OrdinalIgnoreCase),
    };

    /// <summary>The value with the setting on or off, keeping whatever else Windows keeps in it; null deletes it.</summary>
    private static RegValue? Turned(GameSettingId id, RegValue? value, bool on)
    {
        switch (id)
        {
            case GameSettingId.GpuPreference:
            {
                var fields = Fields(value).Where(f => !f.StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase)).ToList();
                if (on) fields.Add("GpuPreference=2");
                return fields.Count == 0 ? null : RegValue.FromText(string.Join(";", fields) + ";");
            }
            case GameSettingId.CpuPriority:
                return on ? RegValue.FromDword(3) : null;
            default:
            {
                // "~" marks the layers as set for this program by the user; a new value gets it as Windows writes it.
                var flags = Flags(value);
                bool tilde = value is null || flags.Contains("~");
                flags = flags.Where(f => f != "~" && !f.Equals(NoFullscreenOptimizations, StringComparison.OrdinalIgnoreCase)).ToList();
                if (on) flags.Add(NoFullscreenOptimizations);
                return flags.Count == 0 ? null : RegValue.FromText((tilde ? "~ " : "") + string.Join(" ", flags));
            }
        }
    }

    private static List<string> Fields(RegValue? value) =>
        (value?.Data ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static List<string> Flags(RegValue? value) =>
        (value?.Data ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
}
