using System.IO.Enumeration;

namespace Zenvador.Core;

/// <summary>One logical drive Windows reports, for the Drives view.</summary>
public sealed record DriveRow(string Name, string Label, long Total, long Free, bool IsExternal = false)
{
    public long Used => Total - Free;
    public double UsedFraction => Total > 0 ? (double)Used / Total : 0;
}

/// <summary>One big folder found by the All Folders scan, with its total size in bytes.</summary>
public sealed record FolderRow(string Path, string Name, long Bytes);

public static class StorageScan
{
    /// <summary>OneDrive stub that downloads on open; reading it would pull the whole file down.</summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    private static readonly EnumerationOptions Deep = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = 0,
    };

    /// <summary>The drives Windows reports.</summary>
    public static IReadOnlyList<DriveRow> Drives() => new SystemDriveSource().GetDrives();

    /// <summary>True if these attributes stand for bytes the file really holds on disk.</summary>
    public static bool CountsOnDisk(FileAttributes a) => (a & (RecallOnDataAccess | FileAttributes.Offline)) == 0;

    /// <summary>One folder's total size in bytes; reads metadata only, never file contents.</summary>
    public static long FolderSize(string dir, CancellationToken ct = default)
    {
        long total = 0;
        try
        {
            // Folders that are reparse points are not entered, so junctions and symlinks are not
            // followed, which keeps loops and double counting out of the total. Files that are
            // reparse points, such as cloud files kept on this device, are counted.
            var files = new FileSystemEnumerable<FileInfo>(dir, (ref FileSystemEntry e) => (FileInfo)e.ToFileSystemInfo(), Deep)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
                ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0,
            };
            foreach (var f in files)
            {
                // Cancellation is checked per file and is not caught here, so it reaches the
                // caller of BigFolders.
                ct.ThrowIfCancellationRequested();
                //Cloud files stay as a stub when you move a folder, so counting their logical size would overstate the freed space.
                if (CountsOnDisk(f.Attributes)) total += f.Length;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>Finds folders inside root (e.g. C:\Users\you) with the largest sizes, measured in parallel.</summary>
    public static async Task<IReadOnlyList<FolderRow>> BigFolders(
        string root, int top = 12, IProgress<FolderRow> progress = null, CancellationToken ct = default)
    {
        var dirs = new DirectoryInfo(root)
            .EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .ToList();

        // Every top-level folder gets its own task; progress may be reported from several threads
        // and in any order.
        var all = await Task.WhenAll(dirs.Select(d => Task.Run(() =>
        {
            var row = new FolderRow(d.FullName, d.Name, FolderSize(d.FullName, ct));
            progress?.Report(row);
            return row;
        }, ct)));

        // Empty or unreadable folders drop out before ranking, so fewer than top rows can come
        // back.
        return all.Where(r => r.Bytes > 0).OrderByDescending(r => r.Bytes).Take(top).ToList();
    }
}
