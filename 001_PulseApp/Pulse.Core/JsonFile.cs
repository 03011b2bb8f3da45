/*
 * Pulse's own small JSON files. Save (settings, journal, baseline) writes a whole new file beside
 * the target and then moves it over, so a crash mid-save leaves the old file.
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
}
