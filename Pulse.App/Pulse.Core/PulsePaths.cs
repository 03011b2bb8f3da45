/*
 * Where Pulse keeps its data: %ProgramData%\Pulse, as the setup's Places.Data. The setting
 * PULSE_DATA_DIR (an environment variable) or DataDir itself points it elsewhere for tests and tries.
 */
namespace Pulse.Core;

public static class PulsePaths
{
    private static string? _dataDir;

    public static string DataDir
    {
        get => _dataDir ??= Environment.GetEnvironmentVariable("PULSE_DATA_DIR") is { Length: > 0 } set
            ? set
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulse");
        set => _dataDir = value;
    }

    /// <summary>The change journal, as the setup's Places.Journal.</summary>
    public static string JournalFile => Path.Combine(DataDir, "journal.json");

    public static string LogDir => Path.Combine(DataDir, "logs");

    /// <summary>The Dashboard's saved "before".</summary>
    public static string BaselineFile => Path.Combine(DataDir, "baseline.json");
}
