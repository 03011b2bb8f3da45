/*
 * A small record of the last run, lastrun.json under PulsePaths.DataDir: the Pulse version and the
 * Windows build it ran on. Reading it at start tells whether Pulse or Windows changed since then;
 * the record is then rewritten for the next run. The first run ever reports neither change.
 */
using System.Text.Json;
using Pulse.Core.Platform;

namespace Pulse.Core;

/// <summary>What changed since Pulse last ran on this PC.</summary>
public sealed class RunRecord
{
    private sealed record Last(string? Pulse, string? Windows);

    /// <summary>
    /// Reads the record in <paramref name="file"/> (lastrun.json under DataDir when null), compares
    /// it with this run, and writes this run in its place.
    /// </summary>
    public RunRecord(string pulseVersion, string windowsBuild, string? file = null)
    {
        file ??= Path.Combine(PulsePaths.DataDir, "lastrun.json");
        Last? last = JsonFile.Read<Last>(file, null, "The record of the last run could not be read.");

        PulseUpdated = last?.Pulse is { } pulse && pulse != pulseVersion;
        WindowsUpdated = last?.Windows is { } windows && windows != windowsBuild;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, JsonSerializer.Serialize(new Last(pulseVersion, windowsBuild)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("The record of this run could not be written.", ex);
        }
    }

    /// <summary>The first run after Pulse was updated.</summary>
    public bool PulseUpdated { get; }

    /// <summary>The Windows build changed since the last run (a monthly update counts).</summary>
    public bool WindowsUpdated { get; }

    /// <summary>The Windows build with its update revision, such as "26100.4061", from the registry.</summary>
    public static string WindowsBuild(ISystem system)
    {
        const string Key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string build = system.Registry.Get(RegHive.LocalMachine, Key, "CurrentBuild") is { } b ? b.Data : "";
        return system.Registry.Get(RegHive.LocalMachine, Key, "UBR") is { } ubr ? $"{build}.{ubr.Data}" : build;
    }
}
