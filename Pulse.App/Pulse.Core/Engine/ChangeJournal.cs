/*
 * The change journal: every change set Pulse made, oldest first, kept as plain JSON (the setup
 * reads it too). Thread-safe; the same ChangeSet objects are handed out every time. A file that
 * cannot be read is set aside beside it as "<name>.unreadable-<yyyyMMdd-HHmmss>" and not loaded.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Core.Engine;

public sealed class ChangeJournal
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _gate = new();
    private readonly List<ChangeSet> _sets;

    public ChangeJournal(string path)
    {
        Path = path;
        _sets = Load(path);
    }

    public string Path { get; }

    /// <summary>Every change set, oldest first.</summary>
    public IReadOnlyList<ChangeSet> All
    {
        get { lock (_gate) return [.. _sets]; }
    }

    /// <summary>The newest active set of this kind for this thing, or null.</summary>
    public ChangeSet? ActiveFor(string kind, string refId)
    {
        lock (_gate) return _sets.LastOrDefault(s => s.IsActive && s.Kind == kind && s.RefId == refId);
    }

    internal void Add(ChangeSet set)
    {
        lock (_gate)
        {
            _sets.Add(set);
            try { Save(); }
            catch
            {
                _sets.Remove(set);
                throw;
            }
        }
    }

    internal void MarkReverted(ChangeSet set)
    {
        lock (_gate)
        {
            set.RevertedAt = DateTimeOffset.Now;
            Save();
        }
    }

    private void Save() => JsonFile.Save(Path, _sets, Json);

    private static List<ChangeSet> Load(string path)
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ChangeSet>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            string aside = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Move(path, aside, overwrite: true);
            Log.Warn("The change journal could not be read; it was kept as " + aside + ".", ex);
            return [];
        }
    }
}
