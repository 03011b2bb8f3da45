/*
 * The places Cleanup measures and empties, in the order the page shows them. Where each one lives
 * on disk is the platform's to say; here is only what it is called, what it holds, and which of
 * its files count.
 */
namespace Pulse.Core.Cleanup;

/// <summary>One place leftovers gather. Name and Description are English, looked up by the page.</summary>
public sealed record CleanupTarget(string Id, string Name, string Description, bool IsRecycleBin = false, bool DefaultSelected = true)
{
    /// <summary>Which file names count, as a search pattern.</summary>
    internal string Pattern { get; init; } = "*";

    /// <summary>Files written more recently than this before the pass began are left alone.</summary>
    internal TimeSpan MinAge { get; init; }

    /// <summary>Every target, in display order. Builds no paths and touches nothing.</summary>
    public static IReadOnlyList<CleanupTarget> All { get; } =
    [
        // A setup that is running keeps its unpacked files in a temp folder; a day old is safely done with.
        new("usertemp", "Your temporary files", "Files apps left behind in your temporary folder.") { MinAge = TimeSpan.FromDays(1) },
        new("wintemp", "Windows temporary files", "Files Windows and installers left in the Windows temporary folder.") { MinAge = TimeSpan.FromDays(1) },
        new("updatecache", "Windows Update downloads", "Update files Windows has already installed. It downloads again whatever it still needs."),
        new("deliveryopt", "Delivery Optimization cache", "Pieces of updates Windows keeps to share with other PCs."),
        new("crashdumps", "Crash reports", "Memory dumps and error reports written when an app or Windows crashed.", DefaultSelected: false),
        new("shadercache", "Shader cache", "Graphics data games and the driver keep so they load faster. It is built again the next time a game runs.", DefaultSelected: false),
        new("thumbcache", "Thumbnail cache", "Small previews of pictures and videos that File Explorer keeps.") { Pattern = "thumbcache_*.db" },
        new("recyclebin", "Recycle Bin", "Files you deleted that still wait in the Recycle Bin.", IsRecycleBin: true, DefaultSelected: false),
    ];
}
