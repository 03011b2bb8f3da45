/*
 * Hands a journaled action its way to change Windows: each call reads what is there, records it
 * as an undo step, then writes through the platform. The step is recorded before the write, so a
 * write that fails half way is still put back.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Engine;

public sealed class ChangeRecorder
{
    private readonly List<UndoStep> _steps;

    internal ChangeRecorder(ISystem system, List<UndoStep> steps)
    {
        System = system;
        _steps = steps;
    }

    public ISystem System { get; }

    private void Do(UndoStep step)
    {
        _steps.Add(step);
        step.Redo(System);
    }

    /// <summary>Writes a registry value (null deletes it); a key that has to be made for it is recorded as created.</summary>
    public void SetValue(RegHive hive, string key, string name, RegValue? value)
    {
        if (value is not null) NoteCreatedKey(hive, key);
        Do(new RegistryUndo(hive, key, name, System.Registry.Get(hive, key, name)) { Written = value });
    }

    /// <summary>Sets the bits of one byte of a binary value that the mask covers.</summary>
    public void SetBits(RegHive hive, string key, string name, int index, int mask, int bits) =>
        Do(new RegistryPartUndo(hive, key, name, System.Registry.Get(hive, key, name)) { Byte = index, Mask = mask, Written = bits & mask });

    public void CreateKey(RegHive hive, string key)
    {
        NoteCreatedKey(hive, key);
        System.Registry.CreateKey(hive, key);
    }

    /// <summary>Deletes a key; each value under it is recorded, so undo writes them back.</summary>
    public void DeleteKey(RegHive hive, string key)
    {
        foreach (string name in System.Registry.ValueNames(hive, key))
            _steps.Add(new RegistryUndo(hive, key, name, System.Registry.Get(hive, key, name)));
        foreach (string sub in System.Registry.SubKeys(hive, key)) DeleteKey(hive, key + "\\" + sub);
        System.Registry.DeleteKey(hive, key);
    }

    public void SetServiceStart(string service, ServiceStart start) =>
        Do(new ServiceUndo(service, System.GetServiceStart(service)
            ?? throw new InvalidOperationException($"The {service} service is not installed.")) { Written = start });

    public void SetActiveScheme(Guid scheme) => Do(new ActiveSchemeUndo(System.ActiveScheme) { Written = scheme });

    public void DuplicateScheme(Guid source, Guid copy) => Do(new CreatedSchemeUndo(copy) { Source = source });

    public void SetPowerValue(Guid scheme, Guid subgroup, Guid setting, int ac, int dc)
    {
        (int Ac, int Dc) now = System.GetPowerValue(scheme, subgroup, setting)
            ?? throw new InvalidOperationException($"The power plan has no setting {setting}.");
        Do(new PowerValueUndo(scheme, subgroup, setting, now.Ac) { PreviousDc = now.Dc, WrittenAc = ac, WrittenDc = dc });
    }

    public void SetHibernate(bool enabled) => Do(new HibernateUndo(System.HibernateEnabled) { Written = enabled });

    public void SetRefreshRate(string device, int hz)
    {
        DisplayInfo display = System.Displays.FirstOrDefault(d => d.DeviceName.Equals(device, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Display {device} was not found.");
        Do(new RefreshRateUndo(display.DeviceName, display.CurrentHz) { WrittenHz = hz });
    }

    /// <summary>Records the highest missing key on the way to this one, which undo deletes.</summary>
    private void NoteCreatedKey(RegHive hive, string key)
    {
        string[] parts = key.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i <= parts.Length; i++)
        {
            string at = string.Join('\\', parts[..i]);
            if (System.Registry.KeyExists(hive, at)) continue;
            _steps.Add(new CreatedKeyUndo(hive, at));
            return;
        }
    }
}
