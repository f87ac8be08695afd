/*
 * Tests MoveToDrive in a temp folder holding source files, a drive folder with its "moved" target,
 * and a bin folder standing in for the Recycle Bin. Plan is checked for each problem it flags.
 * MoveAsync is checked for copying each file, checking it, recycling the original and reporting
 * progress. Undo is checked for putting the originals back.
 */
using Zenvador.Core.Drives;

namespace Zenvador.Tests;

public sealed class MoveToDriveTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, and Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zm-" + Guid.NewGuid().ToString("N"));
    private string Src => Path.Combine(_root, "src");
    private string Drive => Path.Combine(_root, "drive");
    private string Folder => Path.Combine(Drive, "moved");
    private string Bin => Path.Combine(_root, "bin");

    public MoveToDriveTests()
    {
        foreach (var dir in new[] { Src, Folder, Bin }) Directory.CreateDirectory(dir);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private string Put(string name, string text)
    {
        File.WriteAllText(Path.Combine(Src, name), text);
        return Path.Combine(Src, name);
    }

    /// <summary>A mover whose Recycle Bin is a folder: recycling moves the file there, restoring moves it back.</summary>
    private MoveToDrive Mover(Func<string, Stream>? create = null, string? refuse = null) => new(
        p => { if (p == refuse) return false; File.Move(p, Path.Combine(Bin, Path.GetFileName(p))); return true; },
        (paths, _) => [.. paths.Select(p => { File.Move(Path.Combine(Bin, Path.GetFileName(p)), p); return p; })],
        create);

    /// <summary>
    /// Reports on the calling thread at once, unlike Progress&lt;T&gt;, so the list is complete
    /// when MoveAsync returns and a cancel takes effect right away.
    /// </summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public void Plan_FlagsEachProblem()
    {
        var big = Put("big.bin", "");
        // Grows the file to 5 GiB without writing data, which is over FAT32's 4 GiB file limit.
        using (var s = File.OpenWrite(big)) s.SetLength(5L << 30);
        File.WriteAllText(Path.Combine(Folder, "taken.txt"), "");
        // ok.txt appears twice, and the repeat is flagged AlreadyExists just like taken.txt.
        // large.txt's 100 bytes exceed what is left of the 50 free.
        var sources = new[] { Put("ok.txt", "0123456789"), Path.Combine(Src, "gone.txt"), Put("bad?.txt", "x"), big,
            Put("taken.txt", "x"), Path.Combine(Src, "ok.txt"), Put("large.txt", new string('x', 100)) };

        var plan = MoveToDrive.Plan(sources, Folder, 50, "FAT32");

        Assert.Equal(new MovePlanProblem?[] { null, MovePlanProblem.Missing, MovePlanProblem.InvalidName, MovePlanProblem.Fat32TooLarge,
            MovePlanProblem.AlreadyExists, MovePlanProblem.AlreadyExists, MovePlanProblem.NotEnoughSpace }, plan.Items.Select(i => i.Problem));
        Assert.Equal("Rename it: this drive does not allow one of : * ? \" < > |, or a trailing dot or space.", plan.Items[2].Message);
        // RequiredBytes counts only ok.txt's 10 bytes; items with a problem add nothing.
        Assert.Equal((Path.Combine(Folder, "ok.txt"), 10L, 10L, 50L), (plan.Items[0].Destination, plan.Items[0].Bytes, plan.RequiredBytes, plan.FreeBytes));
        // On exFAT with 6 GiB free, the same 5 GiB file raises no problem.
        Assert.Null(MoveToDrive.Plan([big], Folder, 6L << 30, "exFAT").Items[0].Problem);
    }

    [Fact]
    public async Task Move_CopiesChecksRecyclesWithProgress_UndoPutsBack()
    {
        var paths = new[] { Put("a.txt", "alpha"), Put("b.txt", "bravo!"), Put("c.txt", "charlie") };
        // Recycling c is refused, so its copy stays on the drive and its original stays in place.
        var mover = Mover(refuse: paths[2]);
        var reports = new List<MoveProgress>();

        var receipt = await mover.MoveAsync(MoveToDrive.Plan(paths, Folder, 1000, "NTFS"), Drive, new Sync<MoveProgress>(reports.Add), default);

        Assert.Equal([MoveFileStatus.Moved, MoveFileStatus.Moved, MoveFileStatus.RecycleFailed], receipt.Results.Select(r => r.Status));
        Assert.Equal(paths[..2], receipt.OriginalPaths);
        Assert.Equal(["alpha", "bravo!", "charlie"], paths.Select(p => File.ReadAllText(Path.Combine(Folder, Path.GetFileName(p)))));
        Assert.Equal([false, false, true], paths.Select(File.Exists));
        Assert.Equal([1, 2, 3], reports.Select(r => r.FileNumber).Distinct());
        // 18 bytes is 5 + 6 + 7 across the three files.
        Assert.Equal((3, 18L, 18L), (reports[^1].FileCount, reports[^1].TotalBytesCopied, reports[^1].TotalBytes));

        // Undo returns only the paths it restored, a and b, and leaves their drive copies in
        // place.
        Assert.Equal(paths[..2], mover.Undo(receipt));
        Assert.All(paths, p => Assert.True(File.Exists(p) && File.Exists(Path.Combine(Folder, Path.GetFileName(p)))));
    }

    [Fact]
    public async Task Move_FailedCheckKeepsOriginal_RemovedDriveStopsTheRest()
    {
        var paths = new[] { Put("a.txt", "alpha"), Put("b.txt", "bravo"), Put("c.txt", "charlie"), Put("d.txt", "delta") };
        string?[] onDrive = [];
        // a's bytes never reach the drive, so its check fails; the drive is unplugged as c starts.
        var mover = Mover(p =>
        {
            // a's bytes go to a memory stream and only an empty file lands on the drive, so its
            // check fails.
            if (p.EndsWith("a.txt")) { File.Create(p).Dispose(); return new MemoryStream(); }
            // Records what is on the drive when c begins, then deletes the whole drive folder.
            if (p.EndsWith("c.txt")) { onDrive = [.. Directory.GetFiles(Folder).Select(Path.GetFileName)]; Directory.Delete(Drive, true); }
            return new FileStream(p, FileMode.CreateNew);
        });

        var receipt = await mover.MoveAsync(MoveToDrive.Plan(paths, Folder, 100, "NTFS"), Drive, null, default);

        // Only three results: after the drive disappears, d is never tried.
        Assert.Equal([MoveFileStatus.Failed, MoveFileStatus.Moved, MoveFileStatus.DriveRemoved], receipt.Results.Select(r => r.Status));
        Assert.Equal(["b.txt"], onDrive);
        Assert.Equal([true, false, true, true], paths.Select(File.Exists));
    }

    [Fact]
    public async Task Cancel_RemovesUnfinishedCopy_KeepsOriginal()
    {
        var paths = new[] { Put("a.txt", "alpha"), Put("b.txt", "bravo") };
        using var cts = new CancellationTokenSource();
        // Cancels as soon as the second file starts.
        var progress = new Sync<MoveProgress>(p => { if (p.FileNumber == 2) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Mover().MoveAsync(MoveToDrive.Plan(paths, Folder, 100, "NTFS"), Drive, progress, cts.Token));

        Assert.Equal([false, true], paths.Select(File.Exists));
        // b's unfinished copy is removed, leaving only a.txt on the drive.
        Assert.Equal(["a.txt"], Directory.GetFiles(Folder).Select(Path.GetFileName));
    }
}
