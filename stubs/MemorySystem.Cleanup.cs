/*
 * STAND-IN for the Windows side of Cleanup: each target's folders are plain settable paths (tests
 * point them at temp folders), a file another handle holds unshared counts as in use the way
 * Windows refuses it, and the Recycle Bin is a list of items. Never shipped.
 */
namespace Pulse.Stubs;

public sealed partial class MemorySystem
{
    /// <summary>Target id to the folders it cleans; a missing id has none.</summary>
    public Dictionary<string, List<string>> CleanupFolderMap { get; } = new(StringComparer.Ordinal);

    /// <summary>What lies in the Recycle Bin: one entry per item, with its size.</summary>
    public List<(string Name, long Bytes)> RecycledItems { get; } = [];

    public IReadOnlyList<string> CleanupFolders(string targetId) =>
        CleanupFolderMap.TryGetValue(targetId, out List<string>? folders) ? folders : [];

    public void DeleteJunkFile(string path)
    {
        // Windows will not delete a file another program holds open; opening it unshared first
        // fails here in the same case (IOException), since this system would delete it anyway.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        File.Delete(path);
    }

    public (long Bytes, long Items) RecycleBinContents() => (RecycledItems.Sum(i => i.Bytes), RecycledItems.Count);

    public void EmptyRecycleBin() => RecycledItems.Clear();
}
