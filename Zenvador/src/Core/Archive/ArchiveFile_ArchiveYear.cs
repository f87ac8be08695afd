using System.Security.Cryptography;
using System.Text.Json;

namespace Zenvador.Core.Archive;

// One upload: where the copy should end up (Folder is the library/device it belongs to,
// and Relative is its path inside that folder), and what it looked like when it was
// scanned, so a change since then can be noticed.
public sealed record ArchiveFile(string Path, string Folder, string Relative, long Bytes, DateTime ModifiedUtc)
{
    // The local year the file was last modified in.
    public int Year => ModifiedUtc.ToLocalTime().Year;
}

// One year's files and their total size.
public sealed record ArchiveYear(int Year, IReadOnlyList<ArchiveFile> Files)
{
    /// <summary>
    /// Recomputed on every read.
    /// </summary>
    public long Bytes => Files.Sum(f => f.Bytes);
}
