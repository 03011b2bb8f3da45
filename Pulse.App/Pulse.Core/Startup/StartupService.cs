/*
 * Reads what starts with Windows from the three Run keys and the two Startup folders, and switches
 * an entry the way Task Manager does: by its StartupApproved value, never by touching the entry
 * itself. That value is Binary; an even first byte means on, an odd one off, and no value means on.
 */
using Pulse.Core.Engine;
using Pulse.Core.Platform;

namespace Pulse.Core.Startup;

public sealed class StartupService(ISystem system)
{
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private sealed record Place(StartupSource Source, RegHive Hive, string? RunKey, string ApprovedKey, string Label);

    private static readonly Place[] Places =
    [
        new(StartupSource.UserRunKey, RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run",
            Approved + "Run", "your Run key in the registry"),
        new(StartupSource.MachineRunKey, RegHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run",
            Approved + "Run", "the Run key for all users"),
        new(StartupSource.MachineRunKey32, RegHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            Approved + "Run32", "the 32-bit Run key for all users"),
        new(StartupSource.UserStartupFolder, RegHive.CurrentUser, null, Approved + "StartupFolder", "your Startup folder"),
        new(StartupSource.CommonStartupFolder, RegHive.LocalMachine, null, Approved + "StartupFolder", "the Startup folder for all users"),
    ];

    /// <summary>Every startup entry with its state. A missing key or folder has none.</summary>
    public IEnumerable<StartupEntry> List()
    {
        var entries = new List<StartupEntry>();
        foreach (Place place in Places)
        {
            foreach (var (valueName, name, command) in Listed(place))
            {
                entries.Add(new StartupEntry($"{place.Source}:{valueName}", name, command,
                    IsOn(system.Registry.Get(place.Hive, place.ApprovedKey, valueName)), place.Source, place.Label));
            }
        }
        return entries;
    }

    /// <summary>
    /// Switches the entry by its StartupApproved value, written through the recorder as the set's
    /// first step so that reverting the set puts the earlier bytes back exactly.
    /// </summary>
    public void SetEnabled(StartupEntry entry, bool enabled, ChangeRecorder recorder)
    {
        Place place = Places.Single(p => p.Source == entry.Source);
        // As Windows writes it: 12 bytes, 02 on or 03 off, and when off the moment it was turned off.
        byte[] bytes = new byte[12];
        bytes[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled) BitConverter.TryWriteBytes(bytes.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        recorder.SetValue(place.Hive, place.ApprovedKey, entry.Id[(entry.Id.IndexOf(':') + 1)..], RegValue.FromBinary(bytes));
    }

    /// <summary>Each entry in one place: the name its StartupApproved value goes by, the name shown, the command.</summary>
    private IEnumerable<(string ValueName, string Name, string Command)> Listed(Place place)
    {
        if (place.RunKey is not null)
        {
            return system.Registry.ValueNames(place.Hive, place.RunKey)
                .Where(n => n.Length > 0)
                .Select(n => (n, n, system.Registry.Get(place.Hive, place.RunKey, n)?.Data ?? ""));
        }

        string folder = system.StartupFolder(place.Source == StartupSource.CommonStartupFolder);
        if (folder.Length == 0 || !Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder)
            .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            .Select(f => (Path.GetFileName(f), Path.GetFileNameWithoutExtension(f), f));
    }

    /// <summary>No value, another kind, an empty or unreadable one: on. Otherwise the first byte's lowest bit says off.</summary>
    private static bool IsOn(RegValue? value)
    {
        if (value is not { Kind: RegKind.Binary }) return true;
        try
        {
            byte[] bytes = value.AsBinary();
            return bytes.Length == 0 || (bytes[0] & 1) == 0;
        }
        catch (FormatException)
        {
            return true;
        }
    }
}
