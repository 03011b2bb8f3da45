/*
 * What Cleanup reads and writes in Windows: the folders each target empties, deleting one file the
 * way Windows allows it, and the Recycle Bin.
 */
namespace Pulse.Core.Platform;

public partial interface ISystem
{
    /// <summary>The folders a cleanup target takes files from (ids as in CleanupTarget.All); none for the bin.</summary>
    IReadOnlyList<string> CleanupFolders(string targetId);

    /// <summary>Deletes a file for good: IOException when it is in use, UnauthorizedAccessException when denied.</summary>
    void DeleteJunkFile(string path);

    /// <summary>The Recycle Bin over every drive: its size and how many items it holds.</summary>
    (long Bytes, long Items) RecycleBinContents();

    /// <summary>Empties the Recycle Bin for good, with no question, progress or sound.</summary>
    void EmptyRecycleBin();
}
