using System.Security.Cryptography;

namespace Zenvador.Core.Drives;

/// <summary>
/// Moves files to an external drive: each file is copied into the dated folder, the copy is read back
/// and checked against the original, and only then does the original go to the Recycle Bin, so Undo can
/// put it back. The copies on the drive are never touched again.
/// </summary>
public sealed class MoveToDrive
{
    /// <summary>FAT32 holds files up to 4 GB less one byte.</summary>
    private const long Fat32MaxBytes = uint.MaxValue;

    /// <summary>Characters Windows refuses in a file name on any of its drives.</summary>
    private static readonly char[] NotAllowed = [':', '*', '?', '"', '<', '>', '|'];

    private readonly Func<string, bool> _recycle;
    private readonly Func<IReadOnlyCollection<string>, DateTime, List<string>> _restore;
    private readonly Func<string, Stream> _create;

    /// <param name="recycle">Sends an original to the Recycle Bin, false when it stays; null is
    /// <see cref="RecycleBin.Recycle"/>, run on an STA thread.</param>
    /// <param name="restore">Puts back those of the originals deleted since the time and returns the paths
    /// put back; null is <see cref="RecycleBin.Restore"/> over this user's bin folders.</param>
    /// <param name="create">Opens a new copy on the drive for writing; null is a new file that never
    /// replaces one already there, written through to the drive.</param>
    public MoveToDrive(
        Func<string, bool>? recycle,
        Func<IReadOnlyCollection<string>, DateTime, List<string>>? restore,
        Func<string, Stream>? create)
    {
        _recycle = recycle ?? (path => RecycleBin.Recycle(path));
        _restore = restore ?? ((paths, sinceUtc) => RecycleBin.Restore(RecycleBin.UserBinFolders(), paths, sinceUtc));
        _create = create ?? (path => new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16,
            FileOptions.Asynchronous | FileOptions.WriteThrough));
    }

    /// <summary>
    /// One item per source, in order, each going to <paramref name="folder"/> under its own name, with the
    /// first problem that stops it: missing, a name the drive refuses, too large for FAT32, a name already
    /// taken in the folder (or by an earlier source), or no room left after the files before it.
    /// </summary>
    public static MovePlan Plan(IEnumerable<string> sources, string folder, long freeBytes, string fileSystem)
    {
        var items = new List<MovePlanItem>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fat32 = string.Equals(fileSystem, "FAT32", StringComparison.OrdinalIgnoreCase);
        long required = 0;
        foreach (var source in sources)
        {
            var name = Path.GetFileName(source);
            var destination = Path.Combine(folder, name);
            var file = new FileInfo(source);
            var bytes = file.Exists ? file.Length : 0;
            (MovePlanProblem Problem, string Message)? problem =
                !file.Exists ? (MovePlanProblem.Missing, "It is no longer there.")
                : name.IndexOfAny(NotAllowed) >= 0 || name.EndsWith('.') || name.EndsWith(' ')
                    ? (MovePlanProblem.InvalidName, "Rename it: this drive does not allow one of : * ? \" < > |, or a trailing dot or space.")
                : fat32 && bytes > Fat32MaxBytes
                    ? (MovePlanProblem.Fat32TooLarge, "Too large for this drive: FAT32 holds files up to 4 GB.")
                : File.Exists(destination) || Directory.Exists(destination) || taken.Contains(destination)
                    ? (MovePlanProblem.AlreadyExists, "The folder on the drive already has a file with this name.")
                : required + bytes > freeBytes
                    ? (MovePlanProblem.NotEnoughSpace, "Not enough free space left on the drive for it.")
                : null;
            if (problem is null)
            {
                taken.Add(destination);
                required += bytes;
            }
            items.Add(new MovePlanItem(source, destination, bytes, problem?.Problem, problem?.Message));
        }
        return new MovePlan(items, required, freeBytes);
    }

    /// <summary>
    /// Moves the plan's items in order. A copy that fails its check is removed and its original stays; a
    /// drive that goes away ends the move there, with the unfinished copy discarded and the rest left where
    /// they are. Cancelling removes the unfinished copy, keeps its original and throws.
    /// </summary>
    public async Task<MoveReceipt> MoveAsync(MovePlan plan, string root, IProgress<MoveProgress>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var results = new List<MoveFileResult>();
        var originals = new List<string>();
        var total = plan.Items.Sum(i => i.Bytes);
        long done = 0;
        for (var n = 0; n < plan.Items.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            var item = plan.Items[n];
            var number = n + 1;
            var before = done;
            done += item.Bytes;
            progress?.Report(new MoveProgress(number, plan.Items.Count, item.Source, before, total));
            var created = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                byte[] original;
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    await using var from = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await using var to = _create(item.Destination);
                    created = true;
                    var buffer = new byte[1 << 20];
                    long copied = 0;
                    int read;
                    while ((read = await from.ReadAsync(buffer, ct)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await to.WriteAsync(buffer.AsMemory(0, read), ct);
                        copied += read;
                        progress?.Report(new MoveProgress(number, plan.Items.Count, item.Source, before + copied, total));
                    }
                    original = hash.GetHashAndReset();
                }
                // The copy is read back from the drive; the original goes nowhere unless they match.
                await using (var check = new FileStream(item.Destination, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    if (!(await SHA256.HashDataAsync(check, ct)).AsSpan().SequenceEqual(original))
                    {
                        await check.DisposeAsync();
                        File.Delete(item.Destination);
                        results.Add(new MoveFileResult(item, MoveFileStatus.Failed, "The copy did not match the original, so it was removed; the original stays."));
                        continue;
                    }
                }
                File.SetLastWriteTimeUtc(item.Destination, File.GetLastWriteTimeUtc(item.Source));
            }
            catch (OperationCanceledException)
            {
                if (created) Discard(item.Destination);
                throw;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (created) Discard(item.Destination);
                if (!Directory.Exists(root))
                {
                    results.Add(new MoveFileResult(item, MoveFileStatus.DriveRemoved, "The drive was removed."));
                    break;
                }
                results.Add(new MoveFileResult(item, MoveFileStatus.Failed, e.Message));
                continue;
            }

            if (await RecycleBin.OnStaThread(() => _recycle(item.Source)))
            {
                originals.Add(item.Source);
                results.Add(new MoveFileResult(item, MoveFileStatus.Moved, null));
            }
            else
            {
                results.Add(new MoveFileResult(item, MoveFileStatus.RecycleFailed, "Copied, but the Recycle Bin did not take the original, so it stays."));
            }
        }
        return new MoveReceipt(results, originals, started);
    }

    /// <summary>The originals of the move put back from the Recycle Bin; the copies on the drive stay.</summary>
    public IReadOnlyList<string> Undo(MoveReceipt receipt) =>
        receipt.OriginalPaths.Count == 0 ? [] : _restore([.. receipt.OriginalPaths], receipt.StartedUtc);

    /// <summary>Removes an unfinished copy; one that cannot be removed (the drive is gone) is left.</summary>
    private static void Discard(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
