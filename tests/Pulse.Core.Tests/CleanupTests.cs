using Pulse.Core.Cleanup;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class CleanupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pulse-cleanup-").FullName;
    private readonly MemorySystem _system = new();
    private readonly DateTime _now = DateTime.UtcNow;

    public void Dispose() => Directory.Delete(_root, true);

    private string Put(string relative, int bytes, double daysOld)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, _now.AddDays(-daysOld));
        return path;
    }

    private static CleanupTarget Target(string id) => CleanupTarget.All.Single(t => t.Id == id);

    [Fact]
    public void ACleanRemovesWhatTheScanCountedAndSkipsAFileInUse()
    {
        _system.CleanupFolderMap["usertemp"] = [Path.Combine(_root, "temp"), Path.Combine(_root, "missing")];
        Put("temp/a.tmp", 100, 2);
        Put("temp/sub/b.log", 250, 3);
        string busy = Put("temp/busy.tmp", 40, 2);
        string fresh = Put("temp/fresh.tmp", 7, 0.1);
        var cleanup = new CleanupService(_system);

        Assert.Equal(new CleanupScan(390, 3), cleanup.Scan(Target("usertemp"), _now));
        CleanupResult result;
        using (new FileStream(busy, FileMode.Open, FileAccess.Read, FileShare.None))
            result = cleanup.Clean(Target("usertemp"), _now);

        Assert.Equal(new CleanupResult(350, 2, 1), result);
        Assert.True(File.Exists(busy) && File.Exists(fresh));
        Assert.Equal(new CleanupScan(40, 1), cleanup.Scan(Target("usertemp"), _now));
    }

    [Fact]
    public void ThumbnailsTakeOnlyThumbnailCacheFilesOfAnyAge()
    {
        _system.CleanupFolderMap["thumbcache"] = [Path.Combine(_root, "explorer")];
        Put("explorer/thumbcache_256.db", 30, 0);
        Put("explorer/iconcache_256.db", 20, 5);
        var cleanup = new CleanupService(_system);

        Assert.Equal(new CleanupResult(30, 1, 0), cleanup.Clean(Target("thumbcache"), _now));
        Assert.True(File.Exists(Path.Combine(_root, "explorer/iconcache_256.db")));
    }

    [Fact]
    public void TheRecycleBinCountsItemsAndIsEmptied()
    {
        _system.RecycledItems.AddRange([("report.docx", 10), ("photos", 500)]);
        var cleanup = new CleanupService(_system);
        CleanupTarget bin = CleanupTarget.All.Single(t => t.IsRecycleBin);

        Assert.Equal(new CleanupScan(510, 2), cleanup.Scan(bin, _now));
        Assert.Equal(new CleanupResult(510, 2, 0), cleanup.Clean(bin, _now));
        Assert.Empty(_system.RecycledItems);
    }
}
