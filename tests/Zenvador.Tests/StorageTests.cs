/*
 * Tests the storage scan helpers against the real drives and temp trees built by CleanupTree. It
 * checks folder sizing, the largest-folder list, the usage chart's slices, byte formatting,
 * drive-change detection, the saved last-scan file, and the MCP action log and cleanup switch. The
 * last test writes the user's real settings file and puts it back afterwards.
 */
using Zenvador.Core;
using Zenvador.Core.Drives;
using Zenvador.Core.Mcp;

namespace Zenvador.Tests;

/// <summary>A temp folder for one test, removed after it. Files get their size with SetLength and their age
/// from their write and creation times.</summary>
internal sealed class CleanupTree : IDisposable
{
    public const long MB = 1024 * 1024;
    /// <summary>
    /// Each instance creates its own uniquely named folder at construction.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zv-" + Guid.NewGuid().ToString("N"))).FullName;
    public string P(string rel) => Path.Combine(Root, rel);

    public string File(string rel, long bytes, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(P(rel))!);
        // Sets the length without writing content, so sizes are exact and cheap.
        using (var f = System.IO.File.Create(P(rel))) f.SetLength(bytes);
        return Age(rel, daysOld);
    }

    public string Text(string rel, string text, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(P(rel))!);
        System.IO.File.WriteAllText(P(rel), text);
        return Age(rel, daysOld);
    }

    /// <summary>Ages the entry and, for a folder, everything in it.</summary>
    public string Age(string rel, double daysOld)
    {
        var t = DateTime.UtcNow.AddDays(-daysOld);
        // One timestamp is taken for all entries; for a folder, the descendants are listed and the
        // folder itself is appended last.
        foreach (var e in Directory.Exists(P(rel)) ? Directory.GetFileSystemEntries(P(rel), "*", SearchOption.AllDirectories).Append(P(rel)) : [P(rel)])
            if (Directory.Exists(e)) { Directory.SetLastWriteTimeUtc(e, t); Directory.SetCreationTimeUtc(e, t); }
            else { System.IO.File.SetLastWriteTimeUtc(e, t); System.IO.File.SetCreationTimeUtc(e, t); }
        return P(rel);
    }

    /// <summary>
    /// An IOException is swallowed so a leftover lock does not fail the test, leaving the folder in
    /// place.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public class StorageTests
{
    [Fact]
    public void DrivesListsThisMachinesDrivesWithoutTrailingBackslash()
    {
        var drives = StorageScan.Drives();
        Assert.NotEmpty(drives);
        // Depends on the machine it runs on; each drive needs a positive total and free space
        // within 0..total.
        Assert.All(drives, d => Assert.True(!d.Name.EndsWith('\\') && d.Total > 0 && d.Free >= 0 && d.Free <= d.Total, d.Name));
    }

    [Fact]
    public async Task FolderSizeAndBigFoldersSkipLinksAndKeepTheLargest()
    {
        using var t = new CleanupTree();
        t.File("a/x", 300); t.File("a/sub/y", 200); t.File("b/z", 100); t.File("c/w", 400);
        Directory.CreateDirectory(t.P("empty"));
        Directory.CreateSymbolicLink(t.P("link"), t.P("a"));
        Assert.Equal(500, StorageScan.FolderSize(t.P("a")));
        // 300 + 200 + 100 + 400 = 1000. Following the link to a would have added another 500.
        Assert.Equal(1000, StorageScan.FolderSize(t.Root));
        Assert.Equal(0, StorageScan.FolderSize(t.P("missing")));
        Assert.Equal(["a", "c"], (await StorageScan.BigFolders(t.Root, 2)).Select(r => r.Name));
        // Without a limit, a (500), c (400) and b (100) come largest first; the empty folder and
        // the link are not listed.
        Assert.Equal(["a", "c", "b"], (await StorageScan.BigFolders(t.Root)).Select(r => r.Name));
    }

    [Fact]
    public void UsageSlicesSplitTheSystemDriveAndNotOthers()
    {
        // Drive total 100 with 20 free, so 80 bytes are in use.
        var drive = new DriveRow("C:", "", 100, 20);
        FolderRow F(string name, long bytes) => new("", name, bytes);
        // Kinds take what is still unclaimed, in order; desktop in any case joins Documents.
        Assert.Equal([("Documents", 40L), ("Photos & Video", 40L)],
            UsageSlices.For(drive, true, [F("Documents", 30), F("desktop", 10), F("Pictures", 50)]).Select(s => (s.Name, s.Bytes)));
        // Music gets no slice here, and Windows & apps takes the 80 − 10 = 70 not claimed by
        // Downloads.
        Assert.Equal([("Windows & apps", 70L), ("Downloads", 10L)],
            UsageSlices.For(drive, true, [F("Downloads", 10), F("Music", 5)]).Select(s => (s.Name, s.Bytes)));
        // A drive that is not the system drive gets one Used slice of 80.
        Assert.Equal([("Used", 80L)], UsageSlices.For(drive, false, [F("Documents", 30)]).Select(s => (s.Name, s.Bytes)));
        Assert.Empty(UsageSlices.For(new DriveRow("E:", "", 100, 100), false, []));
    }

    /// <summary>
    /// Units step by 1024. One decimal is shown below 10 and none from 10 up. 1024² − 1 rounds to
    /// "1.0 MB" rather than "1024 KB", and 1,468,006,400 / 1024³ ≈ 1.37 gives "1.4 GB".
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1.0 KB")]
    [InlineData(1024 * 1024 - 1, "1.0 MB")]
    [InlineData(10 * 1024 * 1024 - 1, "10 MB")]
    [InlineData(943_718_400, "900 MB")]
    [InlineData(1_468_006_400, "1.4 GB")]
    [InlineData(7_516_192_768, "7.0 GB")]
    [InlineData(92_341_796_864, "86 GB")]
    public void BytesFormat(long bytes, string text) => Assert.Equal(text, Bytes.Format(bytes));

    [Fact]
    public void DriveChangesCompareByRoot()
    {
        DriveRow D(string name, bool external = false) => new(name, "", 1, 1, external);
        // Drive names compare case-insensitively and ignore a trailing backslash.
        Assert.True(DriveChanges.Same(D("e:"), D("E:\\")));
        // Only external drives not in the old list count as arrived: F: qualifies, G: is not
        // external, and e:\ is the old E:.
        Assert.Equal(["F:"], DriveChanges.Arrived([D("C:"), D("E:", true)], [D("C:"), D("e:\\", true), D("F:", true), D("G:")]).Select(d => d.Name));
        Assert.False(DriveChanges.SameDrives([D("C:"), D("E:", true)], [D("C:"), D("F:", true)]));
        // A path is on a drive only at a separator or the end, so "EX:\a" is not on E:.
        Assert.True(DriveChanges.IsOn(@"E:\Photos\a.jpg", D("E:")) && DriveChanges.IsOn("e:", D("E:\\")) && !DriveChanges.IsOn(@"EX:\a", D("E:")));
    }

    [Fact]
    public void LastScanRoundTripsAndReadsNullWhenMissingOrBroken()
    {
        using var t = new CleanupTree();
        var path = t.P("deep/last-scan.json");
        var scan = new LastScan(new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc), [new FolderRow("/u/Videos", "Videos", 42)],
        [
            new CleanupItem("/u/a.avd", "a", 7, CleanupKind.AndroidEmulator, "old", true, ["/u/a.ini"], Note: new CheckNote("w", "q", "s")),
            new CleanupItem("docker:volume:v", "Volume v", 9, CleanupKind.Docker, "unused", true, null, ["volume", "rm", "v"], null, false),
        ]);
        // The "deep" folder does not exist yet, so Write must create it.
        scan.Write(path);
        Assert.Equivalent(scan, LastScan.Read(path), strict: true);
        Assert.Null(LastScan.Read(t.P("missing.json")));
        System.IO.File.WriteAllText(path, "{\"MeasuredUtc\": ");
        // A truncated file reads as null rather than throwing.
        Assert.Null(LastScan.Read(path));
    }

    [Fact]
    public void McpSettingsSwitchAndActionLog()
    {
        using var t = new CleanupTree();
        var log = t.P("logs/mcp-log.json");
        Assert.Empty(McpSettings.Actions(log));
        // Records 21 actions; the log keeps 20, newest first, so tool20 is at index 0.
        for (var i = 0; i < 21; i++) McpSettings.Record("tool" + i, i, log);
        var actions = McpSettings.Actions(log);
        Assert.Equal(20, actions.Count);
        Assert.Equal(("tool20", 20L), (actions[0].Tool, actions[0].Freed));
        System.IO.File.WriteAllText(log, "[{");
        Assert.Empty(McpSettings.Actions(log));

        // The switch lives in the user's own settings file; it is put back as it was.
        var kept = System.IO.File.Exists(McpSettings.SettingsPath) ? System.IO.File.ReadAllText(McpSettings.SettingsPath) : null;
        try
        {
            McpSettings.AllowCleanup = false;
            Assert.False(McpSettings.AllowCleanup);
            McpSettings.AllowCleanup = true;
            Assert.True(McpSettings.AllowCleanup);
        }
        finally
        {
            if (kept is null) System.IO.File.Delete(McpSettings.SettingsPath); else System.IO.File.WriteAllText(McpSettings.SettingsPath, kept);
        }
    }
}
