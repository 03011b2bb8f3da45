/*
 * Pulse's own small JSON files. Save (settings, journal, baseline) writes a whole new file beside
 * the target and then moves it over, so a crash mid-save leaves the old file. Read (settings,
 * sign-in, last run) gives nothing for a missing file, and nothing with a line in the log for a
 * damaged one.
 */
using System.Text.Json;

namespace Pulse.Core;

internal static class JsonFile
{
    /// <summary>Indented, for the files somebody may open to read.</summary>
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Writes <paramref name="value"/> to <paramref name="path"/>, making its folder. Throws when it cannot.</summary>
    public static void Save<T>(string path, T value, JsonSerializerOptions options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, options));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>What <paramref name="path"/> holds; default when it is missing, and when it cannot be read, with <paramref name="warning"/> logged.</summary>
    public static T? Read<T>(string path, JsonSerializerOptions? options, string warning)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn(warning, ex);
        }
        return default;
    }
}
