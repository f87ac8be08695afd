/*
 * Runs an McpServer end to end over two in-memory pipes, sending JSON-RPC lines and reading one
 * reply line per request. Each test builds its files under a CleanupTree and then starts a server.
 * The server's context points at folders in that tree, at a drive list the test can change, and at
 * a flag saying whether cleanup is allowed. The Recycle Bin is a plain folder, so recycling and
 * restoring are ordinary file moves the test can check. The Client helpers check each reply's
 * shape: Ok requires the text and structured content to agree, and Fails requires a tool error
 * returned as a result.
 */
using System.IO.Pipelines;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvador.Core;
using Zenvador.Core.Drives;
using Zenvador.Core.Mcp;

namespace Zenvador.Tests;

public sealed class McpServerTests : IDisposable
{
    private readonly CleanupTree _t = new();
    /// <summary>
    /// The server's Drives callback returns this same list on every call, so removing an entry
    /// mid-test looks to the server like unplugging that drive.
    /// </summary>
    private readonly List<DriveRow> _drives;
    /// <summary>
    /// Read through CleanupAllowed on every call, so a test can turn cleanup off and on again
    /// between requests.
    /// </summary>
    private bool _allowed = true;

    public McpServerTests()
    {
        Directory.CreateDirectory(_t.P("bin"));
        // The second drive is external and lives inside the tree. Its last argument shows up as
        // free space: 4,000 + 500 gives the storage total of 4,500, and a move preview reports
        // 500.
        _drives = [new DriveRow("/", "", 10_000, 4_000), new DriveRow(_t.P("drive"), "Test", 1_000, 500, IsExternal: true)];
    }

    public void Dispose() => _t.Dispose();

    /// <summary>A client on the other end of two in-memory pipes, one JSON-RPC message a line each way.</summary>
    private sealed class Client : IDisposable
    {
        /// <summary>
        /// _in carries lines to the server and _out carries the server's lines back.
        /// </summary>
        private readonly Pipe _in = new(), _out = new();
        /// <summary>
        /// AutoFlush sends each line at once, and NewLine "\n" keeps one message per line on every
        /// platform.
        /// </summary>
        private readonly StreamWriter _send;
        private readonly StreamReader _read;
        /// <summary>
        /// Counts up so each request has a fresh id, which the reply must echo back.
        /// </summary>
        private int _id;
        public readonly StringWriter Error = new();
        /// <summary>
        /// The exit code of RunAsync. It only completes after Dispose ends the server's input.
        /// </summary>
        public readonly Task<int> Run;

        public Client(McpContext context)
        {
            _send = new StreamWriter(_in.Writer.AsStream()) { AutoFlush = true, NewLine = "\n" };
            _read = new StreamReader(_out.Reader.AsStream());
            // The server runs on a background thread and writes to Error there while the test
            // reads it, hence the Synchronized wrapper.
            Run = Task.Run(() => new McpServer(_in.Reader.AsStream(), _out.Writer.AsStream(), TextWriter.Synchronized(Error), context).RunAsync());
        }

        public Task Send(string line) => _send.WriteLineAsync(line);

        /// <summary>
        /// Assumes the next line read is this request's reply. That only holds because
        /// notifications and broken lines get no reply at all.
        /// </summary>
        public async Task<JsonNode> Request(string method, object? p = null)
        {
            var id = ++_id;
            // The anonymous member @params serializes as "params". With no arguments it is written
            // as null.
            await Send(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = p }));
            // The 30-second wait makes a server that never answers fail the test instead of
            // hanging it.
            var reply = JsonNode.Parse((await _read.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!)!;
            Assert.Equal(id, (int)reply["id"]!);
            return reply;
        }

        /// <summary>The tool's result, checked to carry the same JSON as text and as structured content.</summary>
        public async Task<JsonNode> Ok(string name, object args)
        {
            var r = (await Request("tools/call", new { name, arguments = args }))["result"]!;
            Assert.Null(r["isError"]);
            // Both sides are re-serialized before comparing, so the check ignores formatting and
            // looks only at the JSON content.
            Assert.Equal(r["structuredContent"]!.ToJsonString(), JsonNode.Parse((string)r["content"]![0]!["text"]!)!.ToJsonString());
            return r["structuredContent"]!;
        }

        /// <summary>The text of a tool error, which comes back as a result, not as a JSON-RPC error.</summary>
        public async Task<string> Fails(string name, object args)
        {
            var reply = await Request("tools/call", new { name, arguments = args });
            // A failing tool must not produce a JSON-RPC error; the failure is reported inside the
            // result instead.
            Assert.Null(reply["error"]);
            Assert.True((bool)reply["result"]!["isError"]!);
            return (string)reply["result"]!["content"]![0]!["text"]!;
        }

        /// <summary>
        /// Completing the writer ends the server's input stream, which is what makes RunAsync
        /// return.
        /// </summary>
        public void Dispose() => _in.Writer.Complete();
    }

    /// <summary>
    /// Profile and TestRoot are both the home folder, so a search without a root looks there.
    /// FileSystem answers FAT32 only for paths under the test drive and "" elsewhere. Recycling
    /// moves a file into bin by its file name, and restoring moves each path back out and returns
    /// it.
    /// </summary>
    private Client Start() => new(new McpContext
    {
        Profile = _t.P("home"), TestRoot = _t.P("home"), LastScanPath = _t.P("scan.json"), ActionLogPath = _t.P("log.json"), Version = "9.9",
        Drives = () => _drives, FileSystem = r => r.StartsWith(_t.P("drive")) ? "FAT32" : "", CleanupAllowed = () => _allowed,
        // The Recycle Bin is a folder: recycling moves the file there, restoring moves it back.
        Mover = () => new MoveToDrive(p => { File.Move(p, _t.P("bin/" + Path.GetFileName(p))); return true; },
            (paths, _) => [.. paths.Select(p => { File.Move(_t.P("bin/" + Path.GetFileName(p)), p); return p; })], null),
    });

    /// <summary>
    /// Picks one string field from each element of a JSON array.
    /// </summary>
    private static string[] Strings(JsonNode? array, string key) => [.. array!.AsArray().Select(x => (string)x![key]!)];

    [Fact]
    public async Task Protocol_RepliesToRequestsOnly_ListsTheTools_EndsWithInput()
    {
        var c = Start();
        // The server echoes a protocol version it supports and reports the context's Version as
        // its own.
        var init = (await c.Request("initialize", new { protocolVersion = "2025-06-18" }))["result"]!;
        Assert.Equal(("2025-06-18", "9.9"), ((string)init["protocolVersion"]!, (string)init["serverInfo"]!["version"]!));
        // An unknown protocol version is answered with the supported one rather than rejected.
        Assert.Equal("2025-06-18", (string)(await c.Request("initialize", new { protocolVersion = "1999-01-01" }))["result"]!["protocolVersion"]!);

        // A notification and a broken line get no reply: the next line read is the ping's.
        await c.Send("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        await c.Send("{not json");
        Assert.Equal("{}", (await c.Request("ping"))["result"]!.ToJsonString());
        // Unknown methods come back as a JSON-RPC error with code -32603.
        var unknown = (await c.Request("no/such"))["error"]!;
        Assert.Equal((-32603, "Method not found: no/such"), ((int)unknown["code"]!, (string)unknown["message"]!));

        var tools = (await c.Request("tools/list"))["result"]!["tools"];
        // The exact order of the tool list is part of the contract checked here.
        Assert.Equal(["zenvador_info", "zenvador_search", "zenvador_list_folder", "zenvador_storage", "zenvador_cleanup_scan",
            "zenvador_cleanup_preview", "zenvador_cleanup_apply", "zenvador_cleanup_undo", "zenvador_move_to_drive"], Strings(tools, "name"));
        Assert.All(tools!.AsArray(), t => Assert.Equal("object", (string)t!["inputSchema"]!["type"]!));
        // Unknown tool names are tool errors, not JSON-RPC errors.
        Assert.Equal("Unknown tool: zenvador_nope", await c.Fails("zenvador_nope", new { }));

        c.Dispose();
        Assert.Equal(0, await c.Run);
        // The notification got no reply, but it was still reported on the error writer.
        Assert.Contains("Method not found: notifications/initialized", c.Error.ToString());
    }

    [Fact]
    public async Task Search_ByNameAndContent_WithContextLinesAndTheCap()
    {
        _t.Text("home/docs/notes.txt", "alpha\nbeta needle\ngamma\nNeedle again\n");
        _t.Text("home/docs/needle.md", "nothing");
        _t.Text("home/skip/needle.log", "needle");
        using var c = Start();

        // The user folder when no root is given; exclude skips folders by name.
        var named = await c.Ok("zenvador_search", new { query = "needle", mode = "name", exclude = new[] { "skip" } });
        // Name mode looks only at file names, so notes.txt is left out even though its text
        // matches. needle.log is dropped because its folder is named in exclude.
        Assert.Equal([_t.P("home/docs/needle.md")], Strings(named["matches"], "path"));
        Assert.Null(named["matches"]![0]!["line"]);

        var inside = await c.Ok("zenvador_search", new { query = "needle", mode = "content", root = _t.P("home/docs"), context_lines = 1 });
        Assert.Equal(["2 beta needle [\"alpha\"] [\"gamma\"]", "4 Needle again [\"gamma\"] []"],
            inside["matches"]!.AsArray().Select(m => $"{m!["line"]} {m["text"]} {m["before"]!.ToJsonString()} {m["after"]!.ToJsonString()}"));
        Assert.False((bool)inside["truncated"]!);

        var capped = await c.Ok("zenvador_search", new { query = "NEEDLE", mode = "content", root = _t.P("home/docs"), max_results = 1 });
        Assert.Equal(("2", true), (string.Join(' ', capped["matches"]!.AsArray().Select(m => m!["line"])), (bool)capped["truncated"]!));
        var cased = await c.Ok("zenvador_search", new { query = "Needle", mode = "content", root = _t.P("home/docs"), match_case = true });
        Assert.Equal("4", string.Join(' ', cased["matches"]!.AsArray().Select(m => m!["line"])));

        Assert.Equal("Missing query.", await c.Fails("zenvador_search", new { mode = "name" }));
        Assert.Equal("mode must be name or content.", await c.Fails("zenvador_search", new { query = "x", mode = "both" }));
        Assert.Equal("Search root does not exist.", await c.Fails("zenvador_search", new { query = "x", mode = "name", root = _t.P("none") }));
        // A regex that does not parse becomes a tool error whose text contains the pattern.
        Assert.Contains("(", await c.Fails("zenvador_search", new { query = "(", mode = "name", regex = true }));
    }

    [Fact]
    public async Task ListFolder_SortsEachWay_LeavesHiddenOut_Truncates()
    {
        _t.File("list/a.txt", 3, 1); _t.File("list/B.txt", 10, 5); File.SetAttributes(_t.File("list/.hidden", 50), FileAttributes.Hidden);
        Directory.CreateDirectory(_t.P("list/c")); _t.Age("list/c", 2);
        using var c = Start();

        // The expected orders show that name sorting ignores case (a, B, c) and that size puts the
        // biggest file first and the folder last. In none of the orders does the 50-byte hidden
        // file appear.
        foreach (var (sort, order) in new[] { ("name", "a.txt B.txt c"), ("size", "B.txt a.txt c"), ("modified", "a.txt c B.txt") })
        {
            var list = await c.Ok("zenvador_list_folder", new { path = _t.P("list"), sort });
            Assert.Equal((order, false), (string.Join(' ', Strings(list["entries"], "name")), (bool)list["truncated"]!));
        }
        // max_items = 2 keeps the first two entries, both files, and sets truncated.
        var two = await c.Ok("zenvador_list_folder", new { path = _t.P("list"), max_items = 2 });
        Assert.Equal(("file file", true), (string.Join(' ', Strings(two["entries"], "kind")), (bool)two["truncated"]!));
        Assert.Equal("sort must be size, name or modified.", await c.Fails("zenvador_list_folder", new { path = _t.P("list"), sort = "age" }));
        Assert.Equal("Folder does not exist.", await c.Fails("zenvador_list_folder", new { path = _t.P("none") }));
    }

    [Fact]
    public async Task InfoAndStorage_ReportTheDrivesTheUserFoldersAndTheLastScan()
    {
        // This 1,000-byte file in Downloads is the size of the downloads_1 slice.
        _t.File("home/Downloads/big.zip", 1_000);
        using var c = Start();

        var before = await c.Ok("zenvador_info", new { });
        // Version, a count of 15 groups, and both drives named by their labels, with "/" used for
        // the one that has no label.
        Assert.Equal(("9.9", 15, "/ Test"), ((string)before["version"]!, before["groups"]!.AsArray().Count, string.Join(' ', Strings(before["disks"], "name"))));
        // No scan has run yet, so info has no last_scan.
        Assert.Null(before["last_scan"]);

        var storage = await c.Ok("zenvador_storage", new { });
        // Each slice id ends with its index in the list.
        Assert.Equal(["windows___apps_0", "downloads_1", "used_2"], Strings(storage["slices"], "id"));
        Assert.Equal([5_000L, 1_000, 500], storage["slices"]!.AsArray().Select(s => (long)s!["size"]!));
        // 4,000 + 500, the free space of both drives together.
        Assert.Equal(4_500, (long)storage["free"]!);
        var drives = storage["drives"]!.AsArray();
        Assert.Equal((false, true, "FAT32"), ((bool)drives[0]!["external"]!, (bool)drives[1]!["external"]!, (string)drives[1]!["file_system"]!));
        // The root drive's "" file system is reported as null.
        Assert.Null(drives[0]!["file_system"]);

        // The storage call records a scan, and info then reports that same last_scan value.
        Assert.Equal((string)storage["last_scan"]!, (string)(await c.Ok("zenvador_info", new { }))["last_scan"]!);
    }

    [Fact]
    public async Task Cleanup_ScanThenPreview_ApplyOnlyWhileAllowedAndOnce_UndoUnknown()
    {
        var temp = _t.File("home/Temp/old.tmp", 10, 3);
        var setup = _t.File("home/Downloads/Setup.exe", 1_000, 40);
        _t.File("home/Windows/SoftwareDistribution/Download/kb.cab", 100);
        using var c = Start();

        // Sorted before comparing so the order the scan returns items in does not matter. The
        // Windows Update folder is listed for manual handling, not for deletion.
        var scan = (await c.Ok("zenvador_cleanup_scan", new { }))["items"]!.AsArray();
        Assert.Equal(["caches_old:old.tmp:delete", "caches_old:Windows Update downloads:manual", "downloads_installers:Setup.exe:delete"],
            scan.Select(x => $"{x!["group"]}:{x["title"]}:{x["recommendation"]}").Order());
        // Looks up an item's id by its path in the first scan.
        string Id(string path) => (string)scan.Single(x => (string)x!["path"]! == path)!["id"]!;

        // Served from the last scan: the deleted file is still listed, then skipped by the preview.
        File.Delete(temp);
        var cached = await c.Ok("zenvador_cleanup_scan", new { groups = new[] { "caches_old" } });
        // The groups filter keeps only caches_old. The deleted temp file is still listed because
        // the answer comes from the stored scan.
        Assert.Equal([temp, _t.P("home/Windows/SoftwareDistribution/Download")], Strings(cached["items"], "path").Order());

        // Only the installer survives, giving a total of 1,000. The skip reasons follow the order
        // of the ids passed in: missing path, manual item, unknown id.
        var preview = await c.Ok("zenvador_cleanup_preview", new { item_ids = new[] { Id(setup), Id(temp), Id(_t.P("home/Windows/SoftwareDistribution/Download")), "nope" } });
        Assert.Equal((Id(setup), 1_000L), (Strings(preview["items"], "id").Single(), (long)preview["total_size"]!));
        Assert.Equal(["path no longer exists", "run this in Zenvador", "not found in the last scan"], Strings(preview["skipped"], "why"));

        // A plan with nothing in it, so no run recycles for real.
        var empty = (string)(await c.Ok("zenvador_cleanup_preview", new { item_ids = new[] { "nope" } }))["plan_id"]!;
        _allowed = false;
        // The apply is refused while cleanup is off, and the plan is kept, since the same plan_id
        // applies right after.
        Assert.StartsWith("Let agents clean up is off", await c.Fails("zenvador_cleanup_apply", new { plan_id = empty }));
        _allowed = true;
        var applied = await c.Ok("zenvador_cleanup_apply", new { plan_id = empty });
        // Nothing was freed, and the undo_id is a 24-character string.
        Assert.Equal((0L, 24), ((long)applied["freed"]!, ((string)applied["undo_id"]!).Length));
        // The first entry in the action log records this apply with 0 bytes freed.
        Assert.Equal(("zenvador_cleanup_apply", 0L), (McpSettings.Actions(_t.P("log.json"))[0].Tool, McpSettings.Actions(_t.P("log.json"))[0].Freed));
        // A plan can be applied only once.
        Assert.StartsWith("Unknown or expired plan_id", await c.Fails("zenvador_cleanup_apply", new { plan_id = empty }));
        Assert.Equal("Unknown undo_id.", await c.Fails("zenvador_cleanup_undo", new { undo_id = "nope" }));
        Assert.Equal("item_ids must not be empty.", await c.Fails("zenvador_cleanup_preview", new { item_ids = Array.Empty<string>() }));
    }

    [Fact]
    public async Task MoveToDrive_PreviewApplyUndoOnTheTestDrive()
    {
        var a = _t.Text("src/a.txt", "alpha");
        var b = _t.Text("src/b.txt", "bravo!");
        // Skip reasons, in order: a is listed twice, src is a folder, gone.txt does not exist,
        // bad?.txt has a name FAT32 refuses, and big.bin's 600 bytes exceed the 500 free.
        string[] skipped = [a, _t.P("src"), _t.P("src/gone.txt"), _t.Text("src/bad?.txt", "x"), _t.File("src/big.bin", 600)];
        using var c = Start();

        var preview = await c.Ok("zenvador_move_to_drive", new { step = "preview", drive = _t.P("drive"), paths = new[] { a, b }.Concat(skipped) });
        var folder = (string)preview["folder"]!;
        Assert.Equal([Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.txt")], Strings(preview["items"], "target"));
        Assert.Equal(skipped, Strings(preview["skipped"], "path"));
        // Only the first three reasons are checked word for word; the other two are checked by
        // path only.
        Assert.Equal(["listed twice", "folders don't move, only files", "It is no longer there."], Strings(preview["skipped"], "why")[..3]);
        // 11 is "alpha" (5) plus "bravo!" (6). The 500 free comes from the test drive's row.
        Assert.Equal((11L, 500L), ((long)preview["total_size"]!, (long)preview["free"]!));

        var plan = (string)preview["plan_id"]!;
        _allowed = false;
        Assert.StartsWith("Let agents clean up is off", await c.Fails("zenvador_move_to_drive", new { step = "apply", plan_id = plan }));
        _allowed = true;
        var apply = await c.Ok("zenvador_move_to_drive", new { step = "apply", plan_id = plan });
        Assert.Equal([a, b], Strings(apply["moved"], "path"));
        Assert.Equal((0, 11L), (apply["failed"]!.AsArray().Count, (long)apply["total_size"]!));
        // The copies on the drive have the right text, and the originals have moved into the bin
        // folder.
        Assert.Equal(["alpha", "bravo!", "False", "False"], [File.ReadAllText(Path.Combine(folder, "a.txt")), File.ReadAllText(Path.Combine(folder, "b.txt")), $"{File.Exists(a)}", $"{File.Exists(b)}"]);
        // The log records the 11 bytes as freed.
        Assert.Equal(11, McpSettings.Actions(_t.P("log.json"))[0].Freed);
        Assert.StartsWith("Unknown or expired plan_id", await c.Fails("zenvador_move_to_drive", new { step = "apply", plan_id = plan }));

        var undo = await c.Ok("zenvador_move_to_drive", new { step = "undo", undo_id = (string)apply["undo_id"]! });
        Assert.Equal([a, b], Strings(undo["restored"], "path"));
        // Undo brings the originals back out of bin and leaves the drive copies in place.
        Assert.True(File.Exists(a) && File.Exists(b) && File.Exists(Path.Combine(folder, "a.txt")));
        // An undo_id can be used only once.
        Assert.Equal("Unknown undo_id.", await c.Fails("zenvador_move_to_drive", new { step = "undo", undo_id = (string)apply["undo_id"]! }));

        // A drive unplugged between preview and apply moves nothing; an internal drive is never a target.
        var again = (string)(await c.Ok("zenvador_move_to_drive", new { step = "preview", drive = _t.P("drive"), paths = new[] { a } }))["plan_id"]!;
        // Drops the external drive from the list the server reads.
        _drives.RemoveAt(1);
        Assert.StartsWith("The drive is no longer connected", await c.Fails("zenvador_move_to_drive", new { step = "apply", plan_id = again }));
        // "/" is the internal drive, so the preview refuses it as a target.
        Assert.StartsWith("drive is not an external drive", await c.Fails("zenvador_move_to_drive", new { step = "preview", drive = "/", paths = new[] { a } }));
        Assert.Equal("step must be preview, apply or undo.", await c.Fails("zenvador_move_to_drive", new { step = "later" }));
    }
}
