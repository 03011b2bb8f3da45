/*
 * Measures and empties the cleanup targets. Both walk the same files: those under the target's
 * folders that match its pattern and are older than its minimum age at the pass's nowUtc, so a
 * clean removes what the scan just counted. Deleting is for good; a file in use or denied is left
 * and counted as skipped. The Recycle Bin is counted and emptied by the platform.
 */
using Pulse.Core.Platform;

namespace Pulse.Core.Cleanup;

/// <summary>What a scan found: bytes, and files (items, for the Recycle Bin).</summary>
public readonly record struct CleanupScan(long Bytes, int Files);

/// <summary>What a clean removed and what it had to leave.</summary>
public readonly record struct CleanupResult(long FreedBytes, int Deleted, int Skipped);

public sealed class CleanupService(ISystem system)
{
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        // Hidden and system files are junk too; a linked folder is somebody else's and is not entered.
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public CleanupScan Scan(CleanupTarget target, DateTime nowUtc)
    {
        if (target.IsRecycleBin)
        {
            var (bytes, items) = system.RecycleBinContents();
            return new(bytes, (int)Math.Min(items, int.MaxValue));
        }

        long total = 0;
        int files = 0;
        foreach (FileInfo file in Files(target, nowUtc))
        {
            total += file.Length;
            files++;
        }
        return new(total, files);
    }

    public CleanupResult Clean(CleanupTarget target, DateTime nowUtc)
    {
        if (target.IsRecycleBin)
        {
            var (bytes, items) = system.RecycleBinContents();
            system.EmptyRecycleBin();
            var (leftBytes, leftItems) = system.RecycleBinContents();
            return new(Math.Max(0, bytes - leftBytes), (int)Math.Max(0, items - leftItems), (int)Math.Min(leftItems, int.MaxValue));
        }

        long freed = 0;
        int deleted = 0, skipped = 0;
        foreach (FileInfo file in Files(target, nowUtc).ToList())
        {
            try
            {
                long length = file.Length;
                system.DeleteJunkFile(file.FullName);
                freed += length;
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // In use, or not ours to delete: left alone, and said so in the count.
                skipped++;
            }
        }
        return new(freed, deleted, skipped);
    }

    /// <summary>The target's files that count at nowUtc; a missing or unreadable folder has none.</summary>
    private IEnumerable<FileInfo> Files(CleanupTarget target, DateTime nowUtc)
    {
        DateTime cutoff = nowUtc - target.MinAge;
        foreach (string folder in system.CleanupFolders(target.Id))
        {
            if (!Directory.Exists(folder)) continue;
            IEnumerable<FileInfo> found;
            try
            {
                found = new DirectoryInfo(folder).EnumerateFiles(target.Pattern, Walk);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (FileInfo file in found)
            {
                if (file.LastWriteTimeUtc <= cutoff) yield return file;
            }
        }
    }
}
