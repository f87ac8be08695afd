using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvador.Core.Archive;

/// <summary>
/// One archived file. The key is unique within the index, and Sha256 is the hash that the cloud
/// copy was checked against.
/// </summary>
public sealed record IndexEntry(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("modified")] DateTime ModifiedUtc,
    [property: JsonPropertyName("archived")] DateTime ArchivedUtc);

/// <summary>
/// Error stays null only for a full move.
/// </summary>
public sealed record MoveOutcome(ArchiveFile File, MoveResult Result, string? Error = null);

// Moving files into Zoflëcloud: upload, prove the cloud has the bytes, recycle the PC copy, and
// keep an index of everything that's there now. The file in the cloud is always checked against
// the bytes on disk before the local copy is allowed to go.
public sealed class ArchiveMover(IArchiveStore store, string device, Func<string, bool>? recycle = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // The one place that turns a device's name into an object-name segment, so every upload
    // and restore agrees on where a device lives: letters, digits, dashes, dots and underscores
    // stay, everything else becomes a dash, and an empty result falls back to "pc".
    public static string Safe(string name)
    {
        // Example: " My PC!" becomes "My-PC-" and then "My-PC" once the trailing dash is trimmed.
        // "..." trims down to empty and becomes "pc".
        var clean = new string(name.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray()).Trim('-', '.');
        return clean.Length == 0 ? "pc" : clean;
    }

    // The device's folder in the bucket, which every object key starts with.
    public string Prefix { get; } = Safe(device) + "/";

    /// <summary>
    /// Callers can pass their own recycle step. It must return false, not throw, when the file
    /// stays.
    /// </summary>
    private readonly Func<string, bool> _recycle = recycle ?? (path => RecycleBin.Recycle(path));

    public string IndexKey => Prefix + IndexName;
    /// <summary>
    /// Backslashes become slashes, so "a\b.jpg" in folder "Photos" maps to "Prefix/Photos/a/b.jpg".
    /// </summary>
    public string KeyFor(ArchiveFile f) => Prefix + f.Folder + "/" + f.Relative.Replace('\\', '/');

    // One pass over the file, feeding SHA-256 and MD5 at the same time. SHA-256 is the thing the
    // local copy gets checked against; MD5 is what S3 checks the bytes it was sent, and what the
    // ETag is, so a transfer that S3 didn't mangle is never the reason a move is refused.
    public static async Task<(string Sha256, string Md5)> Hashes(string path, CancellationToken ct = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buf = new byte[65536];
        int n;
        // Both hashes are fed from the same buffer, so the file is read only once.
        while ((n = await s.ReadAsync(buf, ct)) > 0) { sha.AppendData(buf, 0, n); md5.AppendData(buf, 0, n); }
        return (SigV4.Hex(sha.GetHashAndReset()), SigV4.Hex(md5.GetHashAndReset()));
    }

    // What a video or photo is, so the bucket serves it as one instead of as a download.
    public static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".tif" or ".tiff" => "image/tiff",
        ".bmp" => "image/bmp",
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".webm" => "video/webm",
        ".avi" => "video/x-msvideo",
        ".wmv" => "video/x-ms-wmv",
        _ => "application/octet-stream",
    };

    // The gate that says the local copy can go: the size, the MD5 ETag (absent for multipart
    // uploads, where ETag is a digest of digests instead, which is why the SHA-256 is the check
    // that always applies, through the metadata the cloud echoes back).
    public static string? Mismatch(S3Head? head, long bytes, string sha256, string md5)
    {
        if (head is null) return "not found after upload";
        if (head.Bytes != bytes) return $"size {head.Bytes} instead of {bytes}";
        if (!head.Meta.TryGetValue("sha256", out var remote) || !remote.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            return "SHA-256 differs";
        // Only a plain 32-character ETag is an MD5. A multipart ETag has a dash and looks like
        // "abc…-3", so it is skipped and not counted as a mismatch.
        if (head.ETag.Length == 32 && !head.ETag.Contains('-') && !head.ETag.Equals(md5, StringComparison.OrdinalIgnoreCase))
            return "MD5 differs";
        return null;
    }

    public async Task<List<IndexEntry>> ReadIndex(CancellationToken ct = default)
    {
        var bytes = await store.GetBytes(IndexKey, ct);
        // A missing index object is treated as an empty archive. JSON that deserializes to null is
        // treated the same way.
        return bytes is null ? [] : JsonSerializer.Deserialize<List<IndexEntry>>(bytes) ?? [];
    }

    // Merges new entries in by key and writes the index back, always as the whole thing:
    // the index is one small object, and reading it back first is what keeps two devices'
    // runs from losing each other's entries.
    public async Task AddToIndex(IReadOnlyCollection<IndexEntry> added, CancellationToken ct = default)
    {
        if (added.Count == 0) return;
        // Takes the last entry in each key group, so a newly added entry replaces an older one
        // with the same key. The ordinal sort keeps the written file stable from run to run.
        var index = (await ReadIndex(ct)).Concat(added).GroupBy(e => e.Key).Select(g => g.Last())
            .OrderBy(e => e.Key, StringComparer.Ordinal).ToList();
        await store.PutBytes(IndexKey, JsonSerializer.SerializeToUtf8Bytes(index, Json), "application/json", ct);
    }

    // Moves each file to the cloud and, only when the cloud has provably every byte of it, to
    // the recycle bin: upload, read the cloud copy's size, ETag and SHA-256 back, compare, and look at
    // the file one more time before recycling it. Anything short of all of that (the file changed,
    // the upload didn't check out, the recycle bin refused, the cloud or network said no) leaves
    // the file where it is. Progress is reported in finished files and bytes; outcomes and the
    // index grow as the run goes, so going, restarting, and going again is a complete operation.
    public async Task<List<MoveOutcome>> Move(IReadOnlyList<ArchiveFile> files, IProgress<(int Done, long Bytes)>? progress = null,
        CancellationToken ct = default, Action<MoveOutcome>? each = null)
    {
        var outcomes = new List<MoveOutcome>();
        var pending = new List<IndexEntry>();
        long bytes = 0;
        try
        {
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                var (outcome, entry) = await MoveOne(f, ct);
                outcomes.Add(outcome);
                each?.Invoke(outcome);
                if (entry is not null) pending.Add(entry);
                // Bytes and Done count every file handled, whatever its result, so progress
                // reaches the total even when files fail.
                bytes += f.Bytes;
                progress?.Report((outcomes.Count, bytes));

                // The index is rewritten every 25 files, so an interrupted run loses at most 24
                // entries. Each write is a full read-merge-put of the whole index.
                if (pending.Count < 25) continue;
                await AddToIndex(pending, ct);
                pending.Clear();
            }
        }
        finally
        {
            // Uses None so the entries already uploaded still reach the index after a cancel. The
            // request's own token would stop the write before it started.
            if (pending.Count > 0) await AddToIndex(pending, CancellationToken.None);
        }
        return outcomes;
    }

    private async Task<(MoveOutcome Outcome, IndexEntry? Entry)> MoveOne(ArchiveFile f, CancellationToken ct)
    {
        try
        {
            // Nothing is uploaded from a file that isn't the one that was scanned.
            var info = new FileInfo(f.Path);
            // The write time is compared exactly. A touch that leaves the size unchanged still
            // counts as a change.
            if (!info.Exists || info.Length != f.Bytes || info.LastWriteTimeUtc != f.ModifiedUtc)
                return (new MoveOutcome(f, MoveResult.Changed, "changed since the scan"), null);

            var (sha, md5) = await Hashes(f.Path, ct);
            var key = KeyFor(f);

            // The cloud is only traded with when it doesn't already have the exact bytes, or
            // when it has something under this key that isn't them (shown to be different,
            // never assumed so); the check after the upload is what actually licenses the delete.
            if (Mismatch(await store.Head(key, ct), f.Bytes, sha, md5) is not null)
            {
                var meta = new Dictionary<string, string>
                {
                    ["sha256"] = sha,
                    ["path"] = Uri.EscapeDataString(f.Path),
                    ["modified"] = f.ModifiedUtc.ToString("o"),
                };
                await store.PutFile(key, f.Path, sha, ContentType(f.Path), meta, ct: ct);

                if (Mismatch(await store.Head(key, ct), f.Bytes, sha, md5) is { } why)
                    return (new MoveOutcome(f, MoveResult.Failed, "cloud copy didn't check out: " + why), null);
            }

            // Only hashes that matched the cloud copy reach this point. Either the head check
            // before upload passed, or the one after it did.
            var entry = new IndexEntry(key, f.Path, f.Bytes, sha, f.ModifiedUtc, DateTime.UtcNow);

            // The last look at the file: if it changed mid-upload, the cloud has an older
            // version of it and the index entry says so by its hash, so a later run picks
            // up the new bytes instead of trusting this one.
            info.Refresh();
            if (info.Length != f.Bytes || info.LastWriteTimeUtc != f.ModifiedUtc)
                return (new MoveOutcome(f, MoveResult.Changed, "changed while uploading"), entry);

            return _recycle(f.Path)
                ? (new MoveOutcome(f, MoveResult.Moved), entry)
                // Recycle failed (file in use, shell error): in the cloud is not moved, and saying so is the whole point of this type
                : (new MoveOutcome(f, MoveResult.Uploaded, "in the cloud, but the file is in use here"), entry);
        }
        catch (Exception e) when ((e is IOException or UnauthorizedAccessException or S3Exception or Norvavan.Cloud.CloudException
                                      or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Only this file takes the loss: the next run rescans it and tries it again.
            return (new MoveOutcome(f, MoveResult.Failed, e.Message), null);
        }
    }

    // Brings an archived file back down. Beside the original, never over anything standing
    // there: a restore that overwrote would make pulling an old copy a destructive act. The
    // bytes are hashed where they land and compared with the index before the name is taken.
    public async Task<string> Restore(IndexEntry e, string? to = null, CancellationToken ct = default)
    {
        var wanted = to ?? e.Path;
        var target = wanted;
        for (var n = 1; File.Exists(target); n++)
            target = Path.Combine(Path.GetDirectoryName(wanted)!, Path.GetFileNameWithoutExtension(wanted) + (n == 1 ? " (from cloud)" : $" (from cloud {n})") + Path.GetExtension(wanted));
        // The download lands under a temporary name, so the target name only ever holds bytes
        // whose hash matched.
        var tmp = target + ".zenvador";
        await store.GetFile(e.Key, tmp, ct);
        if (!(await Hashes(tmp, ct)).Sha256.Equals(e.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new IOException("The downloaded copy doesn't match its SHA-256.");
        }
        File.Move(tmp, target);
        // Restores the scanned write time, so a rescan sees the same size and time as the index
        // entry.
        File.SetLastWriteTimeUtc(target, e.ModifiedUtc);
        return target;
    }

    public const string IndexName = "zenvador-index.json";
}
