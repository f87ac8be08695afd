using System.IO;
using Zenvador.Core;

namespace Zenvador;

/// <summary>
/// Where the numbers and the folder walks live between visits. Two layers.
/// 
/// In memory: walk the disk once per app process, hand the same task to every
/// screen that asks for it. So switching between Overview, Storage and Cleanup
/// never walks twice, and a walk that is still running is joined, not doubled.
/// 
/// On disk (last-scan.json): the same numbers, saved. So a brand new process
/// starts already showing the last figures, and a window that opens before
/// the first walk has finished still has something honest to show. Read once,
/// at first use; written after every walk that finishes normally. A walk that
/// fails or is cancelled saves nothing, so half a scan is never what the next window sees.
/// 
/// ForgetCleanup and ForgetAll drop the figures held in memory, so the next
/// window to ask for them walks the disk again.
/// </summary>
public static class ScanCache
{
    static readonly object Gate = new();

    static Task<IReadOnlyList<FolderRow>>? _folders;
    static Task<List<CleanupItem>>? _cleanup;
    static LastScan? _saved;
    static bool _loaded;

    public static string Profile =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>When the walk behind the figures on screen finished, or, if
    /// there has never been one, nothing. With sample data it is now, so the
    /// overview has something to show without walking the real disk.</summary>
    public static DateTime? MeasuredUtc
    {
        get
        {
            Load();
            return TestHook.Sample() ? DateTime.UtcNow : _saved?.MeasuredUtc;
        }
    }

    /// <summary>The storage screen's and the overview's biggest-folders walk.</summary>
    public static Task<IReadOnlyList<FolderRow>> Folders(IProgress<FolderRow>? progress = null)
    {
        Load();
        // The first caller fixes what this returns for the rest of the process; a later caller's
        // progress is never attached, and a saved list is returned as-is without walking.
        return _folders ??= TestHook.Sample() ? Task.FromResult<IReadOnlyList<FolderRow>>(SampleData.Folders())
            : _saved?.Folders is { } saved ? Task.FromResult<IReadOnlyList<FolderRow>>(saved)
            : Measure(StorageScan.BigFolders(Profile, 12, progress: progress),
                rows => Save(folders: rows.ToList()));
    }

    /// <summary>The cleanup screen's and the overview's count; both need the same
    /// walk, run once between them, and it is a slow one (the whole user folder).</summary>
    public static Task<List<CleanupItem>> Cleanup()
    {
        Load();
        // A saved list is handed back as the same instance, so a caller that changes it changes
        // what Save later writes as the other walk's half.
        return _cleanup ??= TestHook.Sample() ? Task.FromResult(new List<CleanupItem>(SampleData.Cleanup()))
            : _saved?.Cleanup is { } saved ? Task.FromResult(saved)
            : Measure(Task.Run(new Func<List<CleanupItem>>(() =>
              {
                  var locations = CleanupLocations.ForThisUser();
                  var now = DateTime.UtcNow;
                  var recycle = RecycleBin.TotalBytes();
                  Func<string?>? docker = SmartChecks.DockerDf;
                  return CleanupScanner.Scan(locations, now, recycle, CancellationToken.None, docker);
              })),
              items => Save(cleanup: items));
    }

    /// <summary>Whether the cleanup walk has a finished answer already, memory
    /// or saved, so a window that opens should not wait for it again.</summary>
    public static bool CleanupReady => _cleanup?.IsCompleted == true;

    /// <summary>Drops the cleanup figures held in memory, so the next window
    /// to open for them walks the disk again. Called when a cleanup action
    /// changes what is left, so nobody sees the last walk's amounts.</summary>
    public static void ForgetCleanup()
    {
        Load();
        _cleanup = null;
        // The record copy keeps the saved folders, so only the cleanup half is walked again; the
        // file on disk is left untouched until the next walk finishes.
        if (_saved is not null) _saved = _saved with { Cleanup = null };
    }

    /// <summary>Drops both walks held in memory, so the next window to open
    /// walks the disk again.</summary>
    public static void ForgetAll()
    {
        Load();
        _folders = null;
        _cleanup = null;
        if (_saved is not null) _saved = _saved with { Folders = null, Cleanup = null };
    }

    /// <summary>
    /// If the work throws, the await rethrows before save runs, so a failed walk never reaches the
    /// file; the faulted task stays cached until a forget.
    /// </summary>
    static async Task<T> Measure<T>(Task<T> work, Action<T> save)
    {
        var result = await work;
        save(result);
        return result;
    }

    static void Load()
    {
        // The flag is set before reading, so a read that throws is never retried in this process.
        if (_loaded) return;
        _loaded = true;
        if (TestHook.Sample()) return;
        _saved = LastScan.Read(SavedPath);
    }

    /// <summary>Saves one walk's numbers, keeps the other walk's as they are.
    /// Two walks finishing at once take turns under the lock, so the file
    /// still holds one whole scan.</summary>
    static void Save(List<FolderRow>? folders = null, List<CleanupItem>? cleanup = null)
    {
        lock (Gate)
        {
            // Stamps the time of this save for both halves, so a cleanup walk finishing later
            // makes older folder figures look as recent as it.
            _saved = new LastScan(DateTime.UtcNow, folders ?? _saved?.Folders, cleanup ?? _saved?.Cleanup);
            try { _saved.Write(SavedPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static string SavedPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvador", "last-scan.json");
}
