/*
 * Finds photos and videos under a user's chosen folders that qualify for cold storage, and groups
 * them by year. Excluded decides each file's fate from its name, attributes, size and last write
 * time, returning the first reason it fails or null. Scan walks every existing root with an
 * explicit stack and one shared visited set, pruning tool folders, dot folders and other chosen
 * roots nested inside the current one. ByYear then orders what Scan kept.
 */
using System.IO;
using System.Linq;

namespace Zenvador.Core.Archive;

/// What went to cold storage. We only ever send photos and videos.
public static class ArchiveScan
{
    /// <summary>
    /// The check in Excluded is a strict greater-than, so a file of exactly this size is still
    /// kept.
    /// </summary>
    public const long MaxBytes = 4L << 30; // 4 GB
    /// <summary>
    /// 20 * 1024 = 20480 bytes; a file of exactly 20480 bytes passes because the check is a strict
    /// less-than.
    /// </summary>
    public const long MinBytes = 20 * 1024; // tinier is usually a thumbnail or an icon
    /// <summary>
    /// Age is counted from the last write time back from the caller's nowUtc, so a file written 400
    /// days earlier passes and one written 200 days earlier does not.
    /// </summary>
    public const int MinAgeDays = 365;

    // Cloud files that are only fetched from the cloud when opened or read.
    private const System.IO.FileAttributes RecallOnOpen = (System.IO.FileAttributes)0x0040000;
    /// <summary>
    /// These are combined with Offline inside Excluded, where any one of the three bits marks a
    /// file as online-only.
    /// </summary>
    private const System.IO.FileAttributes RecallOnDataAccess = (System.IO.FileAttributes)0x0400000;

    // Raw camera files count as photos. Dropping them would leave a shoot half there.
    public static readonly string[] Images =
        [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".webp",
         ".raw", ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".rw2"];

    /// <summary>
    /// Both lists are matched case-insensitively against the extension including its dot, so
    /// "clip.MOV" counts as a video.
    /// </summary>
    public static readonly string[] Videos =
        [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".mts", ".m2ts", ".3gp", ".mpg", ".mpeg", ".webm"];

    // Tool state, never anybody's memories. Skipped by name anywhere in the tree so a project's
    // images sub folder can't pull it back in.
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "AppData", "node_modules", ".git", ".svn", "bin", "obj", "build", "dist", "target",
        ".next", "vendor", "packages", "My Games", "Saved Games", "WindowsPowerShell",
        "PowerShell", "Visual Studio", "Visual Studio 2022", "IISExpress",
        "Adobe", "Zoom", "Custom Office Templates", "OneNote Notebooks", "Outlook Files", "Snagit",
        "Lightroom", "Camera Roll Cache", "Thumbnails", "$RECYCLE.BIN", "System Volume Information",
    };

    /// <summary>
    /// Lists a single directory level, because Scan's stack does the descent. Entries that can't be
    /// opened are skipped instead of throwing. Hidden, system and reparse-point entries are never
    /// returned, so junctions and links are never followed into loops.
    /// </summary>
    private static readonly EnumerationOptions Top = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
    };

    public static IReadOnlyList<(string Name, string Path)> FoldersForThisUser()
    {
        // Downloads is built from the profile path by hand because SpecialFolder has no member for
        // it.
        var profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return
        [
            ("Pictures", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)),
            ("Videos", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos)),
            ("Desktop", System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory)),
            ("Downloads", Path.Combine(profile, "Downloads")),
            ("Documents", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)),
        ];
    }

    public static bool IsMedia(string name)
    {
        // GetExtension keeps the leading dot, matching the list entries; a name with no dot
        // matches neither list.
        var ext = Path.GetExtension(name);
        return Images.Contains(ext, StringComparer.OrdinalIgnoreCase)
            || Videos.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsVideo(string name) => Videos.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in a fixed order and the first that fails names the reason. For example, a 10
    /// KB .png written two years ago gives "too small", while a .docx gives "not a photo or video"
    /// whatever its size.
    /// </summary>
    public static string? Excluded(string name, FileAttributes attrs, long bytes, DateTime modifiedUtc, DateTime nowUtc)
    {
        if (!IsMedia(name))
        {
            return "not a photo or video";
        }
        // Not on this PC any more: the name is all we have.
        const FileAttributes OnlineOnly = RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;
        if ((attrs & OnlineOnly) != 0)
        {
            return "online-only";
        }
        // Scan's enumeration options already drop such entries, so this branch matters when
        // Excluded is called directly with attributes.
        if ((attrs & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
        {
            return "hidden or system";
        }
        if (bytes < MinBytes)
        {
            return "too small";
        }
        if (bytes > MaxBytes)
        {
            return "too big for now";
        }
        if (nowUtc - modifiedUtc < System.TimeSpan.FromDays(MinAgeDays))
        {
            return "changed in the last year";
        }
        return null;
    }

    /// Everything old enough under the given roots. No files are read, only the directory metadata.
    public static List<ArchiveFile> Scan(
        IEnumerable<(string Name, string Path)> folders, DateTime nowUtc, CancellationToken ct = default)
    {
        // scanned holds normalised full paths across all roots, so a directory reached twice, for
        // example through a duplicated root, is listed once.
        var files = new List<ArchiveFile>();
        var scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roots whose path doesn't exist are dropped up front, including folders GetFolderPath
        // couldn't resolve.
        var roots = folders.Where(f => Directory.Exists(f.Path)).ToList();

        // nested collects the other roots strictly inside this one, so their files are credited to
        // their own root, whichever order the roots come in. The separator appended to the root
        // keeps a sibling such as "Pictures2" from counting as inside "Pictures".
        foreach (var (home, root) in roots)
        {
            // A chosen folder that already sits inside an earlier one is scanned once.
            var nested = roots
                .Where(o => o.Path != root && o.Path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var stack = new Stack<string>([root]);
            while (stack.Count > 0)
            {
                // Checked once per directory, so cancelling throws OperationCanceledException out
                // of Scan and discards the partial list.
                ct.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                // Add returns false for a directory already visited, which then isn't listed a
                // second time.
                if (!scanned.Add(Path.GetFullPath(dir)))
                {
                    continue;
                }
                List<FileSystemInfo> entries;
                try
                {
                    // ToList forces the whole listing here, so a directory that vanished or is
                    // denied is skipped by the catches below instead of failing midway through the
                    // loop.
                    entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", Top).ToList();
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (var entry in entries)
                {
                    if (entry is DirectoryInfo sub)
                    {
                        if (!SkipDirs.Contains(sub.Name) && !sub.Name.StartsWith('.')
                            && !nested.Contains(sub.FullName))
                        {
                            stack.Push(sub.FullName);
                        }
                        continue;
                    }
                    // EnumerateFileSystemInfos yields only directories and files, so every entry
                    // that isn't a directory is a FileInfo.
                    var file = (FileInfo)entry;
                    if (Excluded(file.Name, file.Attributes, file.Length, file.LastWriteTimeUtc, nowUtc) is not null)
                    {
                        continue;
                    }
                    // The relative path is taken from this root. With root Pictures and file
                    // Pictures\2019\a.jpg, home is "Pictures" and the stored path is 2019\a.jpg.
                    files.Add(new ArchiveFile(file.FullName, home, Path.GetRelativePath(root, file.FullName),
                        file.Length, file.LastWriteTimeUtc));
                }
            }
        }
        // Files come out in traversal order, unsorted.
        return files;
    }

    /// <summary>
    /// Years run newest first, and within each year the largest files come first.
    /// </summary>
    public static List<ArchiveYear> ByYear(IEnumerable<ArchiveFile> files) =>
        files.GroupBy(f => f.Year).OrderByDescending(g => g.Key)
            .Select(g => new ArchiveYear(g.Key, g.OrderByDescending(f => f.Bytes).ToList())).ToList();
}
