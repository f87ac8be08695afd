using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Zenvador.Core;

/// <summary>This user's Recycle Bin: recycle with undo through the Windows shell, its size, and putting items back.</summary>
public static class RecycleBin
{
    /// <summary>
    /// A shell delete with undo, so the item lands in the Recycle Bin. False, never a throw, when the item stays.
    /// Run it on an STA thread (<see cref="OnStaThread{T}"/>).
    /// </summary>
    public static bool Recycle(string path, nint owner = 0)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
            var op = new SHFILEOPSTRUCT
            {
                hwnd = owner,
                wFunc = FO_DELETE,
                pFrom = Path.GetFullPath(path) + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT,
            };
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !File.Exists(path) && !Directory.Exists(path);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or IOException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Bytes in this user's Recycle Bin on every drive; 0 when Windows does not say.</summary>
    public static long TotalBytes()
    {
        try
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>Runs the work on a single-threaded apartment, as the shell's file operations expect.</summary>
    public static Task<T> OnStaThread<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        }) { IsBackground = true };
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>This user's bin folder, <c>X:\$Recycle.Bin\&lt;SID&gt;</c>, on each ready drive that has one.</summary>
    public static IReadOnlyList<string> UserBinFolders()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (sid is null) return [];
        return DriveInfo.GetDrives().Where(d => d.IsReady)
            .Select(d => Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin", sid))
            .Where(Directory.Exists).ToList();
    }

    /// <summary>
    /// Puts back the items deleted since <paramref name="sinceUtc"/> whose original path is one of
    /// <paramref name="paths"/>, reading each <c>$I</c> record and moving its <c>$R</c> item home. Returns the paths put back.
    /// </summary>
    public static List<string> Restore(IEnumerable<string> binFolders, IReadOnlyCollection<string> paths, DateTime sinceUtc)
    {
        var wanted = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var back = new List<string>();
        foreach (var folder in binFolders)
        {
            if (!Directory.Exists(folder)) continue;
            // Newest first, so the latest deletion of a path is the one put back.
            var records = Directory.EnumerateFiles(folder, "$I*")
                .Select(i => (Info: i, Record: ReadInfo(i)))
                .Where(r => r.Record is { } x && x.DeletedUtc >= sinceUtc && wanted.Contains(x.Original))
                .OrderByDescending(r => r.Record!.Value.DeletedUtc);
            foreach (var (info, record) in records)
            {
                var original = record!.Value.Original;
                if (back.Contains(original, StringComparer.OrdinalIgnoreCase)) continue;
                var item = Path.Combine(folder, "$R" + Path.GetFileName(info)[2..]);
                try
                {
                    if (File.Exists(original) || Directory.Exists(original)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(original)!);
                    if (File.Exists(item)) File.Move(item, original);
                    else if (Directory.Exists(item)) Directory.Move(item, original);
                    else continue;
                    File.Delete(info);
                    back.Add(original);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Left in the bin; the caller reports it as not put back.
                }
            }
        }
        return back;
    }

    /// <summary>
    /// A <c>$I</c> record: version (1 before Windows 10, 2 since), size, deletion FILETIME, then the original path:
    /// 260 UTF-16 characters in version 1, a character count and the characters in version 2.
    /// </summary>
    static (DateTime DeletedUtc, string Original)? ReadInfo(string file)
    {
        try
        {
            var b = File.ReadAllBytes(file);
            if (b.Length < 24) return null;
            var version = BitConverter.ToInt64(b, 0);
            var deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(b, 16));
            string path;
            if (version == 1 && b.Length >= 24 + 520)
                path = Encoding.Unicode.GetString(b, 24, 520);
            else if (version == 2 && b.Length >= 28)
                path = Encoding.Unicode.GetString(b, 28, Math.Min(BitConverter.ToInt32(b, 24) * 2, b.Length - 28));
            else
                return null;
            return (deleted, path.Split('\0')[0]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);
}
