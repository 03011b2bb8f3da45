/*
 * The registry as the engine sees it: two hives, and values held as a kind and a text, so that a
 * value can be journaled and put back exactly. Binary data is hex text, a multi-string a JSON array.
 */
using System.Globalization;
using System.Text.Json;

namespace Pulse.Core.Platform;

public enum RegHive { CurrentUser, LocalMachine }

public enum RegKind { Text, ExpandText, MultiText, Dword, Qword, Binary }

public sealed record RegValue(RegKind Kind, string Data)
{
    public static RegValue FromText(string text) => new(RegKind.Text, text);
    public static RegValue FromExpandText(string text) => new(RegKind.ExpandText, text);
    public static RegValue FromDword(int value) => new(RegKind.Dword, ((uint)value).ToString(CultureInfo.InvariantCulture));
    public static RegValue FromQword(long value) => new(RegKind.Qword, ((ulong)value).ToString(CultureInfo.InvariantCulture));
    public static RegValue FromBinary(byte[] bytes) => new(RegKind.Binary, Convert.ToHexString(bytes));
    public static RegValue FromMulti(IEnumerable<string> lines) => new(RegKind.MultiText, JsonSerializer.Serialize(lines.ToArray()));

    /// <summary>The bytes of a binary value; FormatException when the text is not hex.</summary>
    public byte[] AsBinary() => Convert.FromHexString(Data);

    /// <summary>The lines of a multi-string; JsonException when the text is not a JSON array.</summary>
    public string[] AsMulti() => JsonSerializer.Deserialize<string[]>(Data) ?? [];

    /// <summary>A Dword or Qword as a number; null for other kinds or unreadable text.</summary>
    public long? AsNumber() => Kind is RegKind.Dword or RegKind.Qword
        && ulong.TryParse(Data, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong n) ? (long)n : null;
}

public interface IRegistry
{
    /// <summary>The value, or null when it or its key does not exist. Name "" is the key's default value.</summary>
    RegValue? Get(RegHive hive, string key, string name);

    /// <summary>Writes the value, creating the key when it is missing.</summary>
    void Set(RegHive hive, string key, string name, RegValue value);

    /// <summary>Deletes the value; false when there was none.</summary>
    bool Delete(RegHive hive, string key, string name);

    bool KeyExists(RegHive hive, string key);

    void CreateKey(RegHive hive, string key);

    /// <summary>Deletes the key with everything under it.</summary>
    void DeleteKey(RegHive hive, string key);

    /// <summary>The names of the key's values; empty when the key does not exist.</summary>
    IReadOnlyList<string> ValueNames(RegHive hive, string key);

    /// <summary>The names of the key's subkeys; empty when the key does not exist.</summary>
    IReadOnlyList<string> SubKeys(RegHive hive, string key);
}
