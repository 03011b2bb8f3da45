/*
 * Carries the engine's IRegistry over to Microsoft.Win32, always through the 64-bit view of the
 * chosen hive. Each call opens its base key afresh and disposes of it, and of any subkey, before
 * it returns, so no handle outlives a call. Get turns each Windows value kind into a RegValue kind
 * and text, and Set parses that text back into the typed value Windows stores, so each of the six
 * RegKinds comes back as it went out. A missing key reads as null, false or an empty list, while
 * writes create it.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Pulse.Core.Platform;

/// <summary>The real registry, always in its 64-bit view; 32-bit keys are read by their WOW6432Node path.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistry : IRegistry
{
    private static RegistryKey Root(RegHive hive) => RegistryKey.OpenBaseKey(
        hive == RegHive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Root is closed on return, but the subkey OpenSubKey gives is a key of its own that stays
    /// open, and the caller disposes of it. Null when the key is missing.
    /// </summary>
    private static RegistryKey? Open(RegHive hive, string key, bool write = false)
    {
        using RegistryKey root = Root(hive);
        return root.OpenSubKey(key, write);
    }

    public RegValue? Get(RegHive hive, string key, string name)
    {
        using RegistryKey? k = Open(hive, key);
        // DoNotExpandEnvironmentNames keeps %NAME% references in an ExpandString as stored, so
        // writing the value back keeps them. A missing value gives the null default.
        object? data = k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (k is null || data is null) return null;
        // A DWORD arrives as a signed int and FromDword stores it as unsigned text, so -1 becomes
        // "4294967295". Kinds with no case here, such as String, become Text.
        return k.GetValueKind(name) switch
        {
            RegistryValueKind.DWord => RegValue.FromDword(Convert.ToInt32(data, CultureInfo.InvariantCulture)),
            RegistryValueKind.QWord => RegValue.FromQword(Convert.ToInt64(data, CultureInfo.InvariantCulture)),
            RegistryValueKind.Binary => RegValue.FromBinary((byte[])data),
            RegistryValueKind.MultiString => RegValue.FromMulti((string[])data),
            RegistryValueKind.ExpandString => RegValue.FromExpandText((string)data),
            _ => RegValue.FromText(Convert.ToString(data, CultureInfo.InvariantCulture) ?? "")
        };
    }

    public void Set(RegHive hive, string key, string name, RegValue value)
    {
        using RegistryKey root = Root(hive);
        using RegistryKey k = root.CreateSubKey(key, true);
        switch (value.Kind)
        {
            // The unchecked casts undo that unsigned text: "4294967295" parses as a uint and
            // becomes -1, which Windows stores as 0xFFFFFFFF. Text that is not a number throws
            // from Parse.
            case RegKind.Dword: k.SetValue(name, unchecked((int)uint.Parse(value.Data, CultureInfo.InvariantCulture)), RegistryValueKind.DWord); break;
            case RegKind.Qword: k.SetValue(name, unchecked((long)ulong.Parse(value.Data, CultureInfo.InvariantCulture)), RegistryValueKind.QWord); break;
            case RegKind.Binary: k.SetValue(name, value.AsBinary(), RegistryValueKind.Binary); break;
            case RegKind.MultiText: k.SetValue(name, value.AsMulti(), RegistryValueKind.MultiString); break;
            case RegKind.ExpandText: k.SetValue(name, value.Data, RegistryValueKind.ExpandString); break;
            default: k.SetValue(name, value.Data, RegistryValueKind.String); break;
        }
    }

    public bool Delete(RegHive hive, string key, string name)
    {
        using RegistryKey? k = Open(hive, key, write: true);
        // A missing key and a missing value both read as null here, so both give false.
        if (k?.GetValue(name) is null) return false;
        k.DeleteValue(name, false);
        return true;
    }

    public bool KeyExists(RegHive hive, string key)
    {
        using RegistryKey? k = Open(hive, key);
        return k is not null;
    }

    public void CreateKey(RegHive hive, string key)
    {
        using RegistryKey root = Root(hive);
        root.CreateSubKey(key, true).Dispose();
    }

    public void DeleteKey(RegHive hive, string key)
    {
        using RegistryKey root = Root(hive);
        // The false argument lets a missing key pass without an exception.
        root.DeleteSubKeyTree(key, false);
    }

    public IReadOnlyList<string> ValueNames(RegHive hive, string key)
    {
        using RegistryKey? k = Open(hive, key);
        return k?.GetValueNames() ?? [];
    }

    public IReadOnlyList<string> SubKeys(RegHive hive, string key)
    {
        using RegistryKey? k = Open(hive, key);
        return k?.GetSubKeyNames() ?? [];
    }
}
