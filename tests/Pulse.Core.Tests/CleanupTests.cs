/*
 * Checks that CleanupService's Scan and Clean agree on which files a cleanup target covers, and
 * what each one counts. Each test points a target id at temp folders through
 * Machine.CleanupFolderMap, writes files with set sizes and ages, then compares the scan and
 * result records. All ages are measured against one fixed _now, which is also passed to Scan and
 * Clean. The recycle bin is tested through Machine.RecycledItems instead of files.
 */
using Pulse.Core.Cleanup;

namespace Pulse.Core.Tests;

public sealed class CleanupTests : OnTempFolder
{
    /// <summary>
    /// One instant shared by file ages and by Scan and Clean, so a file's age cannot drift between
    /// writing it and checking it.
    /// </summary>
    private readonly DateTime _now = DateTime.UtcNow;

    private string Put(string relative, int bytes, double daysOld)
    {
        string path = Put(relative, bytes);
        // Back-dates the file's last write time by daysOld days from _now.
        File.SetLastWriteTimeUtc(path, _now.AddDays(-daysOld));
        return path;
    }

    /// <summary>
    /// Single throws if no target, or more than one, has the id.
    /// </summary>
    private static CleanupTarget Target(string id) => CleanupTarget.All.Single(t => t.Id == id);

    [Fact]
    public void ACleanRemovesWhatTheScanCountedAndSkipsAFileInUse()
    {
        // The "missing" folder is never created, so scanning must cope with a mapped folder that
        // does not exist.
        Machine.CleanupFolderMap["usertemp"] = [Path.Combine(Root, "temp"), Path.Combine(Root, "missing")];
        Put("temp/a.tmp", 100, 2);
        Put("temp/sub/b.log", 250, 3);
        string busy = Put("temp/busy.tmp", 40, 2);
        string fresh = Put("temp/fresh.tmp", 7, 0.1);
        var cleanup = new CleanupService(Machine);

        // The 0.1-day-old file is left out and the subfolder file is included: 100 + 250 + 40 =
        // 390 bytes in 3 files.
        Assert.Equal(new CleanupScan(390, 3), cleanup.Scan(Target("usertemp"), _now));
        CleanupResult result;
        // FileShare.None keeps busy.tmp locked while Clean runs, so deleting it fails.
        using (new FileStream(busy, FileMode.Open, FileAccess.Read, FileShare.None))
            result = cleanup.Clean(Target("usertemp"), _now);

        // 350 bytes freed from 2 files (100 + 250), with 1 file skipped because it was locked.
        Assert.Equal(new CleanupResult(350, 2, 1), result);
        Assert.True(File.Exists(busy) && File.Exists(fresh));
        // Only the locked file is still counted, now that the handle is closed.
        Assert.Equal(new CleanupScan(40, 1), cleanup.Scan(Target("usertemp"), _now));
    }

    [Fact]
    public void ThumbnailsTakeOnlyThumbnailCacheFilesOfAnyAge()
    {
        Machine.CleanupFolderMap["thumbcache"] = [Path.Combine(Root, "explorer")];
        Put("explorer/thumbcache_256.db", 30, 0);
        Put("explorer/iconcache_256.db", 20, 5);
        var cleanup = new CleanupService(Machine);

        // Only the thumbcache_ file is taken even though it is 0 days old; the 5-day-old iconcache
        // file stays.
        Assert.Equal(new CleanupResult(30, 1, 0), cleanup.Clean(Target("thumbcache"), _now));
        Assert.True(File.Exists(Path.Combine(Root, "explorer/iconcache_256.db")));
    }

    [Fact]
    public void TheRecycleBinCountsItemsAndIsEmptied()
    {
        // Each recycled item is a (name, size) pair; the scan totals 10 + 500 = 510 over 2 items.
        Machine.RecycledItems.AddRange([("report.docx", 10), ("photos", 500)]);
        var cleanup = new CleanupService(Machine);
        CleanupTarget bin = CleanupTarget.All.Single(t => t.IsRecycleBin);

        Assert.Equal(new CleanupScan(510, 2), cleanup.Scan(bin, _now));
        Assert.Equal(new CleanupResult(510, 2, 0), cleanup.Clean(bin, _now));
        Assert.Empty(Machine.RecycledItems);
    }
}
