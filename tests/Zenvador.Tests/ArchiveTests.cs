/*
 * Drives the photo-and-video archive against the S3-compatible server from the shared "moto"
 * fixture, and also against an in-memory library store. The tests cover the raw S3 calls, the scan
 * that picks old media and groups it by year, the reason each excluded file gets, and the mover
 * that uploads, checks, recycles and restores. Every test builds its files under its own temp
 * directory with chosen sizes and write times. Most buckets come fresh from moto.NewBucket, so
 * keys from one test never show up in another's listing.
 */
using System.Net;
using System.Security.Cryptography;
using Norvavan.Cloud;
using Zenvador.Core.Archive;

namespace Zenvador.Tests;

/// <summary>
/// Calls the callback straight away on the reporting thread. Progress&lt;T&gt; posts to a captured
/// context instead, so here the local the test reads already holds the last value once the awaited
/// call returns.
/// </summary>
sealed class Sync<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>
/// Tests in one xUnit collection share the single MotoServer instance and do not run in parallel
/// with each other.
/// </summary>
[Collection("moto")]
public sealed class ArchiveTests(MotoServer moto) : IDisposable
{
    /// <summary>
    /// More than a year before any run date, so files stamped with it pass the scan's age rule; its
    /// year shows up in the ByYear totals.
    /// </summary>
    static readonly DateTime Old = new(2019, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly HttpClient _http = new();

    public void Dispose()
    {
        _http.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every client built here talks to the local endpoint with fixed test credentials; a named
    /// bucket is used only to reach one that does not exist.
    /// </summary>
    S3Client Client(string? bucket = null) =>
        new(new S3Key(moto.Endpoint, bucket ?? moto.NewBucket(), "test", "test", "us-east-1"), _http);

    /// <summary>
    /// Files up to 1 MiB get random bytes so their hashes differ. Larger ones are only lengthened
    /// with SetLength, so a MaxBytes + 1 file costs no writing.
    /// </summary>
    string Make(string relative, long bytes, DateTime modifiedUtc)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var f = File.Create(path))
        {
            if (bytes <= 1 << 20) f.Write(RandomNumberGenerator.GetBytes((int)bytes));
            else f.SetLength(bytes);
        }
        // Set after the stream is closed, because writing would move the time to now.
        File.SetLastWriteTimeUtc(path, modifiedUtc);
        return path;
    }

    [Fact]
    public async Task S3ClientPutsHeadsGetsAndDeletes()
    {
        var s3 = Client();
        var file = Make("a b é.jpg", 200_000, Old);
        var body = File.ReadAllBytes(file);
        var sha = SigV4.Sha256Hex(body);
        long sent = 0;
        // The upload reports progress up to the full length, and the returned ETag is the MD5 hex
        // of the body.
        var etag = await s3.PutFile("p/a b é.jpg", file, sha, "image/jpeg",
            new Dictionary<string, string> { ["SHA256"] = sha, ["path"] = "x" }, new Sync<long>(n => sent = n));
        Assert.Equal(body.Length, sent);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(body)), etag);
        var head = await s3.Head("p/a b é.jpg");
        // The "SHA256" metadata name comes back from Head as "sha256".
        Assert.Equal((body.Length, etag, sha, "x"), (head!.Bytes, head.ETag, head.Meta["sha256"], head.Meta["path"]));

        await s3.PutBytes("p/b.txt", "hi"u8.ToArray(), "text/plain");
        Assert.Equal("hi"u8.ToArray(), await s3.GetBytes("p/b.txt"));
        var back = Path.Combine(_dir, "down", "back.jpg");
        // Downloading twice to the same target shows that an existing file is replaced.
        await s3.GetFile("p/a b é.jpg", back);
        await s3.GetFile("p/a b é.jpg", back);
        Assert.Equal(body, File.ReadAllBytes(back));
        // A missing key throws with NotFound and leaves no ".part" file behind.
        var missing = await Assert.ThrowsAsync<S3Exception>(() => s3.GetFile("p/none", back + "2"));
        Assert.Equal((HttpStatusCode.NotFound, "download: NoSuchKey"), (missing.Status, missing.Message));
        Assert.False(File.Exists(back + "2.part"));

        // Deleting a key that is already gone does not throw. Head and GetBytes then return null
        // rather than throwing.
        await s3.Delete("p/b.txt");
        await s3.Delete("p/b.txt");
        Assert.Null(await s3.Head("p/b.txt"));
        Assert.Null(await s3.GetBytes("p/b.txt"));
        // StoreCheck.Test returns null for a working bucket and a readable message for a missing
        // one; its probe leaves no key behind in the listing.
        Assert.Null(await StoreCheck.Test(s3));
        Assert.Equal(["p/a b é.jpg"], (await s3.List("")).Keys.Select(k => k.Key));
        Assert.Equal("The upload failed: upload: NoSuchBucket", await StoreCheck.Test(Client("no-such-bucket")));
    }

    [Fact]
    public async Task S3ClientListsPageByPage()
    {
        var s3 = Client();
        // 1001 keys force a second page: the first List returns 1000 plus a continuation token,
        // and the second returns the last key and a null token. "e/x" checks that the prefix
        // filters.
        await Parallel.ForEachAsync(Enumerable.Range(0, 1001), new ParallelOptions { MaxDegreeOfParallelism = 8 },
            async (i, ct) => await s3.PutBytes($"d/{i:D4}", [1, 2], "application/octet-stream", ct));
        await s3.PutBytes("e/x", [1], "application/octet-stream");
        var (first, next) = await s3.List("d/");
        Assert.Equal((1000, "d/0000", 2L), (first.Count, first[0].Key, first[0].Size));
        var (rest, end) = await s3.List("d/", next);
        Assert.Equal([("d/1000", 2L)], rest);
        Assert.Null(end);
    }

    [Fact]
    public void ScanFindsOldMediaOnly()
    {
        var now = DateTime.UtcNow;
        // Only old.jpg, clip.mov and p.jpg qualify. The rest are too new, too small, too big, not
        // media, dot-hidden, or inside a skipped folder.
        var old = Make("Pictures/2019/old.jpg", 30_000, Old);
        var clip = Make("Pictures/Trip/clip.mov", 50_000, Old.AddYears(2));
        var phone = Make("Pictures/Phone/p.jpg", 90_000, Old.AddMonths(-3));
        Make("Pictures/new.jpg", 30_000, now.AddDays(-10));
        Make("Pictures/small.png", 1_000, Old);
        Make("Pictures/big.mp4", ArchiveScan.MaxBytes + 1, Old);
        Make("Pictures/notes.txt", 30_000, Old);
        Make("Pictures/.hidden.jpg", 30_000, Old);
        foreach (var skipped in new[] { ".cache", "node_modules", "Thumbnails", "obj" })
            Make($"Pictures/{skipped}/x.jpg", 30_000, Old);
        var pictures = Path.Combine(_dir, "Pictures");

        // "Phone" is both a subfolder of "Pictures" and a root of its own, yet p.jpg is expected
        // once, under "Phone". The missing "Gone" root adds nothing, and the repeated "Again" root
        // duplicates nothing.
        var found = ArchiveScan.Scan([("Pictures", pictures), ("Phone", Path.Combine(pictures, "Phone")),
            ("Gone", Path.Combine(_dir, "gone")), ("Again", pictures)], now);

        Assert.Equal(
            [(old, "Pictures", Path.Combine("2019", "old.jpg")), (clip, "Pictures", Path.Combine("Trip", "clip.mov")), (phone, "Phone", "p.jpg")],
            found.Select(f => (f.Path, f.Folder, f.Relative)).OrderBy(f => f.Folder == "Phone").ThenBy(f => f.Path));
        // Newest year first: 2021 holds the 50,000-byte clip, and 2019 holds 30,000 + 90,000 =
        // 120,000. Within 2019 the March file is listed before the June one.
        var years = ArchiveScan.ByYear(found);
        Assert.Equal([(2021, 50_000L), (2019, 120_000L)], years.Select(y => (y.Year, y.Bytes)));
        Assert.Equal([phone, old], years[1].Files.Select(f => f.Path));
    }

    /// <summary>
    /// The rows show that the limits are inclusive: MinBytes or MaxBytes at 365 days passes, and
    /// 364 days fails. An offline 10-byte file is reported as online-only rather than too small,
    /// and the ".JPG" extension matches regardless of case.
    /// </summary>
    [Theory]
    [InlineData("a.txt", 0, 30_000, 400, "not a photo or video")]
    [InlineData("a.JPG", (int)FileAttributes.Offline, 10, 1, "online-only")]
    [InlineData("a.jpg", 0x400000, 30_000, 400, "online-only")]
    [InlineData("a.jpg", (int)FileAttributes.Hidden, 30_000, 400, "hidden or system")]
    [InlineData("a.png", 0, ArchiveScan.MinBytes - 1, 400, "too small")]
    [InlineData("a.mkv", 0, ArchiveScan.MaxBytes + 1, 400, "too big for now")]
    [InlineData("a.jpg", 0, ArchiveScan.MinBytes, 364, "changed in the last year")]
    [InlineData("a.cr2", 0, ArchiveScan.MaxBytes, 365, null)]
    public void ExcludedSaysWhy(string name, int attributes, long bytes, int ageDays, string? why)
    {
        var now = DateTime.UtcNow;
        Assert.Equal(why, ArchiveScan.Excluded(name, (FileAttributes)attributes, bytes, now.AddDays(-ageDays), now));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task MoverUploadsChecksRecyclesAndRestores(bool s3)
    {
        // The same flow must hold for the S3 client and for the library store over memory.
        IArchiveStore store = s3 ? Client() : new LibraryArchiveStore(new MemoryCloudStore(), "test-bucket");
        var a = Make("Pictures/2019/a.jpg", 30_000, Old);
        var b = Make("Pictures/b.mp4", 40_000, Old);
        var c = Make("Pictures/c.png", 25_000, Old);
        var pictures = new[] { ("Pictures", Path.Combine(_dir, "Pictures")) };
        var files = ArchiveScan.Scan(pictures, DateTime.UtcNow).OrderBy(f => f.Path).ToList();
        // c grows by 7 bytes after the scan, but its write time is put back, so only its content
        // differs from what was scanned.
        File.AppendAllText(c, "changed");
        File.SetLastWriteTimeUtc(c, Old);
        var recycled = new List<string>();
        bool Recycle(string path)
        {
            recycled.Add(path);
            File.Delete(path);
            return true;
        }
        // The name " My PC!" becomes the "My-PC" key prefix. The recycler refuses b without
        // touching it, so b ends as Uploaded rather than Moved.
        var mover = new ArchiveMover(store, " My PC!", p => p != b && Recycle(p));
        (int, long) progress = default;

        var outcomes = await mover.Move(files, new Sync<(int, long)>(p => progress = p));
        Assert.Equal([MoveResult.Moved, MoveResult.Uploaded, MoveResult.Changed], outcomes.Select(o => o.Result));
        // Progress is the file count and the scanned bytes: 30,000 + 40,000 + 25,000 = 95,000. c
        // is counted at its scanned size although its upload was skipped.
        Assert.Equal((3, 95_000L), progress);
        Assert.Equal([a], recycled);
        Assert.Null(await store.Head("My-PC/Pictures/c.png"));
        Assert.Equal(["My-PC/Pictures/2019/a.jpg", "My-PC/Pictures/b.mp4"], (await mover.ReadIndex()).Select(e => e.Key));

        // a is gone, so the rescan finds only b and c. The index read back through the first mover
        // then lists all three keys, with c at 25,007 bytes.
        outcomes = await new ArchiveMover(store, "My-PC", Recycle).Move(ArchiveScan.Scan(pictures, DateTime.UtcNow).OrderBy(f => f.Path).ToList());
        Assert.Equal([MoveResult.Moved, MoveResult.Moved], outcomes.Select(o => o.Result));
        Assert.Equal([a, b, c], recycled);
        var index = await mover.ReadIndex();
        Assert.Equal(["My-PC/Pictures/2019/a.jpg", "My-PC/Pictures/b.mp4", "My-PC/Pictures/c.png"], index.Select(e => e.Key));
        Assert.Equal(25_007, index[2].Bytes);

        // An occupied original path makes Restore pick " (from cloud)" and then " (from cloud 2)".
        // The restored hash and write time must match the index.
        File.WriteAllText(a, "a new file with the old name");
        var back = await mover.Restore(index[0]);
        Assert.Equal(Path.Combine(_dir, "Pictures", "2019", "a (from cloud).jpg"), back);
        Assert.Equal((index[0].Sha256, Old), ((await ArchiveMover.Hashes(back)).Sha256, File.GetLastWriteTimeUtc(back)));
        var again = await mover.Restore(index[0]);
        Assert.Equal(Path.Combine(_dir, "Pictures", "2019", "a (from cloud 2).jpg"), again);
        File.Delete(back);
        File.Delete(again);
        // After the object is replaced by 3 bytes, Restore throws IOException and leaves only the
        // original a in the folder.
        await store.PutBytes(index[0].Key, [1, 2, 3], "image/jpeg");
        await Assert.ThrowsAsync<IOException>(() => mover.Restore(index[0]));
        Assert.Equal([a], Directory.GetFiles(Path.GetDirectoryName(a)!));
        long sent = 0;
        // PutFile reports progress up to the file's full length through the IArchiveStore
        // interface too.
        await store.PutFile("My-PC/a.txt", a, SigV4.Sha256Hex(File.ReadAllBytes(a)), "text/plain", new Dictionary<string, string>(), new Sync<long>(n => sent = n));
        Assert.Equal(new FileInfo(a).Length, sent);
    }
}
