/*
 * STAND-IN for the Windows registry: an in-memory tree of keys and typed values, case-insensitive
 * like the real one. Used by the tests and tries through MemorySystem; never shipped.
 */
using Pulse.Core.Platform;

namespace Pulse.Stubs;

public sealed class MemoryRegistry : IRegistry
{
    private sealed class Key
    {
        public readonly Dictionary<string, RegValue> Values = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Key> Subkeys = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly Dictionary<RegHive, Key> _hives = new() { [RegHive.CurrentUser] = new(), [RegHive.LocalMachine] = new() };
    private readonly object _gate = new();

    private static string[] Parts(string key) => key.Split('\\', StringSplitOptions.RemoveEmptyEntries);

    private Key? Find(RegHive hive, string key)
    {
        Key? at = _hives[hive];
        foreach (string part in Parts(key))
        {
            if (at is null || !at.Subkeys.TryGetValue(part, out at)) return null;
        }
        return at;
    }

    private Key Make(RegHive hive, string key)
    {
        Key at = _hives[hive];
        foreach (string part in Parts(key))
        {
            if (!at.Subkeys.TryGetValue(part, out Key? next)) at.Subkeys[part] = next = new Key();
            at = next;
        }
        return at;
    }

    public RegValue? Get(RegHive hive, string key, string name)
    {
        lock (_gate) return Find(hive, key)?.Values.GetValueOrDefault(name);
    }

    public void Set(RegHive hive, string key, string name, RegValue value)
    {
        lock (_gate) Make(hive, key).Values[name] = value;
    }

    public bool Delete(RegHive hive, string key, string name)
    {
        lock (_gate) return Find(hive, key)?.Values.Remove(name) ?? false;
    }

    public bool KeyExists(RegHive hive, string key)
    {
        lock (_gate) return Find(hive, key) is not null;
    }

    public void CreateKey(RegHive hive, string key)
    {
        lock (_gate) Make(hive, key);
    }

    public void DeleteKey(RegHive hive, string key)
    {
        lock (_gate)
        {
            string[] parts = Parts(key);
            Key? parent = Find(hive, string.Join('\\', parts[..^1]));
            // The key goes with every subkey and value under it, as a tree delete does in Windows,
            // and a key that is not there is passed over without error; Windows' plain key delete
            // instead refuses a key that still has subkeys.
            parent?.Subkeys.Remove(parts[^1]);
        }
    }

    public IReadOnlyList<string> ValueNames(RegHive hive, string key)
    {
        lock (_gate) return Find(hive, key)?.Values.Keys.ToList() ?? [];
    }

    public IReadOnlyList<string> SubKeys(RegHive hive, string key)
    {
        lock (_gate) return Find(hive, key)?.Subkeys.Keys.ToList() ?? [];
    }
}
