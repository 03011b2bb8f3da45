/*
 * What somebody chose in Pulse, kept as settings.json under PulsePaths.DataDir. Load never fails:
 * a missing file gives the defaults, and so does a damaged one, with a line in the log. Save writes
 * a whole new file and then moves it over the old one, so a crash mid-save leaves the old file.
 */
namespace Pulse.Core.Settings;

/// <summary>The settings Pulse keeps between runs.</summary>
public sealed class PulseSettings
{
    /// <summary>Games added by hand, by their exe path.</summary>
    public List<string> AddedGames { get; set; } = [];

    /// <summary>Games found on the PC that somebody chose not to see.</summary>
    public List<string> HiddenGames { get; set; } = [];

    /// <summary>Changes that Windows or somebody undid and that Pulse was told to leave alone.</summary>
    public List<string> LeftAlone { get; set; } = [];

    /// <summary>The optimization ids of "My preset".</summary>
    public List<string> CustomPreset { get; set; } = [];

    public bool Animations { get; set; } = true;

    public bool AutoUpdate { get; set; }

    public bool CreateRestorePoint { get; set; }

    public bool DeveloperPro { get; set; }

    public bool WelcomeDone { get; set; }

    /// <summary>"" to follow Windows, "en" or "ru".</summary>
    public string Language { get; set; } = "";

    /// <summary>settings.json under PulsePaths.DataDir.</summary>
    public static string DefaultFile => Path.Combine(PulsePaths.DataDir, "settings.json");

    /// <summary>Reads the settings from <paramref name="file"/> (settings.json under DataDir when null).</summary>
    public static PulseSettings Load(string? file = null)
    {
        file ??= DefaultFile;
        PulseSettings read = JsonFile.Read<PulseSettings>(file, JsonFile.Indented, $"The settings in {file} could not be read, so the defaults are used.")
            ?? new PulseSettings();
        // A file may hold null where a list or a language belongs; the app counts on neither being null.
        read.AddedGames ??= [];
        read.HiddenGames ??= [];
        read.LeftAlone ??= [];
        read.CustomPreset ??= [];
        if (read.Language is not ("" or "en" or "ru")) read.Language = "";
        return read;
    }

    /// <summary>Writes the settings to <paramref name="file"/> (settings.json under DataDir when null). Throws when it cannot.</summary>
    public void Save(string? file = null)
    {
        JsonFile.Save(file ?? DefaultFile, this, JsonFile.Indented);
    }
}
