/*
 * Serves a line-delimited JSON-RPC tool protocol over a pair of streams. RunAsync reads one
 * request per line, and Dispatch handles the handshake, ping, tool listing and tool calls. For a
 * tool call, Call picks a handler by tool name and returns its JsonObject both as
 * structuredContent and as a text copy. The handlers search files, list folders, report storage
 * and drives, scan for cleanup candidates, and move files to external drives. Cleanup and drive
 * moves take two steps: preview stores a plan under a random id that expires after ten minutes,
 * and apply removes that plan, acts on it and stores an undo record under a new id. Plans and undo
 * records live only in this instance's dictionaries, while cleanup item ids come from the scan
 * saved at the context's LastScanPath.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Reflection;
using Zenvador.Core.Drives;

namespace Zenvador.Core.Mcp;

public sealed class McpServer
{
    /// <summary>
    /// These options serialize every reply line and the text copy of each tool result.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Loaded once per process from an embedded resource. If the resource is missing or malformed,
    /// LoadTools throws inside the static initializer, and the whole type then fails to initialize.
    /// </summary>
    private static readonly JsonArray Tools = LoadTools();

    /// <summary>
    /// zenvador_info reports these group names as-is. Group() maps each cleanup kind onto a subset
    /// of them.
    /// </summary>
    private static readonly string[] WindowsGroups =
    [
        "downloads_installers", "downloads_duplicates", "old_screenshots", "caches_old",
        "logs_old", "apps_unused", "dev_build_outputs", "dev_package_caches", "dev_android_emulators", "dev_docker",
        "dev_databases", "dev_repo_clones", "dev_tool_downloads", "media_render_caches", "documents_unopened"
    ];

    /// <summary>
    /// Id is the ItemId hash from the last scan, and Size is measured at preview time. Also holds
    /// extra paths that apply recycles after Path succeeds.
    /// </summary>
    private sealed record PlannedItem(string Id, string Path, long Size, string[] Also);
    private sealed record CleanupPlan(DateTime ExpiresUtc, List<PlannedItem> Items);
    /// <summary>
    /// StartedUtc is taken before the first recycle, so the restore search covers every entry that
    /// apply sent to the bin.
    /// </summary>
    private sealed record UndoState(DateTime StartedUtc, List<string> Paths);
    /// <summary>
    /// Items holds only the entries that passed planning at preview. MoveApply plans them again
    /// against the drive's current state.
    /// </summary>
    private sealed record DriveMovePlan(DateTime ExpiresUtc, string Root, string Folder, List<MovePlanItem> Items);
    /// <summary>
    /// Keeps the mover instance that did the move, because that same instance performs the undo.
    /// </summary>
    private sealed record DriveMoveUndo(MoveToDrive Mover, MoveReceipt Receipt);

    private const string Protocol = "2025-06-18";
    private const string Instructions =
        "Zenvador finds files and frees disk space safely. Cleanup is two steps: cleanup_preview, then cleanup_apply with its plan_id. Files go to the Recycle Bin / Trash and can be restored with cleanup_undo.";

    private readonly McpContext _context;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly Dictionary<string, CleanupPlan> _plans;
    private readonly Dictionary<string, UndoState> _undos;
    private readonly Dictionary<string, DriveMovePlan> _movePlans;
    private readonly Dictionary<string, DriveMoveUndo> _moveUndos;
    /// <summary>
    /// Receives only log lines. Responses go to _writer, so the output stream carries nothing but
    /// JSON lines.
    /// </summary>
    private TextWriter _error;

    public McpServer(Stream input, Stream output, TextWriter error, McpContext? context = null)
    {
        this._error = error;
        _context = context ?? new McpContext();
        // No byte-order mark is written, and leaveOpen is true, so the caller keeps ownership of
        // the streams.
        _reader = new StreamReader(input, new UTF8Encoding(false), false, 4096, true);
        // AutoFlush pushes each reply to the client as soon as it is written. The fixed "\n" keeps
        // one message per line on every platform.
        _writer = new StreamWriter(output, new UTF8Encoding(false), 4096, true) { AutoFlush = true, NewLine = "\n" };
        // Plan and undo ids are lowercase hex strings and must match exactly, hence ordinal
        // comparison.
        _plans = new Dictionary<string, CleanupPlan>(StringComparer.Ordinal);
        _undos = new Dictionary<string, UndoState>(StringComparer.Ordinal);
        _movePlans = new Dictionary<string, DriveMovePlan>(StringComparer.Ordinal);
        _moveUndos = new Dictionary<string, DriveMoveUndo>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a server with a default McpContext and runs it until input ends.
    /// </summary>
    public static Task<int> RunAsync(Stream input, Stream output, TextWriter error, CancellationToken ct = default)
        => new McpServer(input, output, error).RunAsync(ct);

    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        await _error.WriteLineAsync("Zenvador MCP started");
        // The loop stops at end of input, when ReadLineAsync yields null, or when cancellation is
        // seen between lines. Reads happen outside the try block.
        while (!ct.IsCancellationRequested && await _reader.ReadLineAsync(ct) is { } line)
        {
            // Blank lines are skipped, so stray newlines neither produce errors nor need replies.
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonNode? id = null;
            try
            {
                var request = JsonNode.Parse(line)?.AsObject() ?? throw new JsonException("Request must be an object.");
                // The id is cloned because a JsonNode can have only one parent. Attaching the
                // request's own node to the reply object would throw.
                id = request["id"]?.DeepClone();
                var method = request["method"]?.GetValue<string>() ?? throw new JsonException("Missing method.");
                var result = await Dispatch(method, request["params"] as JsonObject, ct);
                // A request without an id is a notification: its method still runs, but nothing is
                // written back.
                if (id is not null)
                    await Reply(new JsonObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = id,
                        ["result"] = result
                    });
            }
            catch (Exception ex)
            {
                // Parse failures, unknown methods and any exception that Call lets through all end
                // up here. They become a JSON-RPC internal-error reply, or only a log line if no
                // id was read before the failure.
                await _error.WriteLineAsync($"Zenvador MCP error: {ex.Message}");
                if (id is not null) await Reply(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["error"] = new JsonObject { ["code"] = -32603, ["message"] = ex.Message }
                });
            }
        }
        return 0;
    }

    /// <summary>
    /// Unknown methods throw, which turns them into error replies in RunAsync. The shared Tools
    /// array is cloned for each reply because its nodes cannot be re-parented.
    /// </summary>
    private async Task<JsonNode> Dispatch(string method, JsonObject? parameters, CancellationToken ct) => method switch
    {
        "initialize" => Initialize(parameters),
        "ping" => new JsonObject(),
        "tools/list" => new JsonObject { ["tools"] = Tools.DeepClone() },
        "tools/call" => await Call(parameters ?? new JsonObject(), ct),
        _ => throw new InvalidOperationException($"Method not found: {method}")
    };

    /// <summary>
    /// Echoes the client's protocolVersion only when it equals Protocol; otherwise it offers
    /// Protocol. listChanged is false because the tool list never changes while the server runs.
    /// </summary>
    private JsonObject Initialize(JsonObject? p)
    {
        string? version = p?["protocolVersion"]?.GetValue<string>();
        return new JsonObject
        {
            ["protocolVersion"] = version == Protocol ? version : Protocol,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = "zenvador", ["version"] = _context.Version },
            ["instructions"] = Instructions
        };
    }

    /// <summary>
    /// A missing tool name throws before the try block, so it becomes a JSON-RPC error. Inside the
    /// try, the listed exception types become a normal result with isError true, and any other
    /// exception still escapes to RunAsync.
    /// </summary>
    private async Task<JsonObject> Call(JsonObject p, CancellationToken ct)
    {
        var name = p["name"]?.GetValue<string>() ?? throw new ArgumentException("Missing tool name.");
        var arguments = p["arguments"] as JsonObject ?? new JsonObject();
        try
        {
            var value = name switch
            {
                "zenvador_info" => Info(),
                "zenvador_search" => await Search(arguments, ct),
                "zenvador_list_folder" => ListFolder(arguments),
                "zenvador_storage" => await Storage(arguments, ct),
                "zenvador_cleanup_scan" => await CleanupScan(arguments, ct),
                "zenvador_cleanup_preview" => CleanupPreview(arguments),
                "zenvador_cleanup_apply" => await CleanupApply(arguments),
                "zenvador_cleanup_undo" => await CleanupUndo(arguments),
                "zenvador_move_to_drive" => await MoveToDriveTool(arguments, ct),
                _ => throw new InvalidOperationException($"Unknown tool: {name}")
            };
            // The text copy is serialized before the value is attached as structuredContent, so
            // both carry the same content.
            var text = value.ToJsonString(Json);
            return new JsonObject
            {
                ["structuredContent"] = value,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text })
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or BadPatternException)
        {
            return new JsonObject
            {
                ["isError"] = true,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ex.Message })
            };
        }
    }

    private JsonObject Info()
    {
        // The scan is read only for its timestamp; last_scan stays null when no scan has been
        // saved.
        var scan = LastScan.Read(_context.LastScanPath);
        var value = new JsonObject
        {
            ["platform"] = "windows", ["version"] = _context.Version,
        };
        value["disks"] = Array(_context.Drives().Select(d => (JsonNode)new JsonObject
        {
            // Falls back to the drive name when the volume has no label. Root adds a trailing
            // backslash, so "C:" becomes "C:\".
            ["name"] = string.IsNullOrWhiteSpace(d.Label) ? d.Name : d.Label,
            ["path"] = Root(d.Name),
            ["total"] = d.Total,
            ["free"] = d.Free
        }));
        value["groups"] = Array(WindowsGroups.Select(x => (JsonNode)x));
        value["last_scan"] = scan?.MeasuredUtc.ToUniversalTime().ToString("O");
        return value;
    }

    private async Task<JsonObject> Search(JsonObject a, CancellationToken ct)
    {
        // query and mode are required, and root defaults to the user profile. max_results is
        // clamped to 1..1000 (default 100), and context_lines to 0..5 (default 0).
        var query = RequiredString(a, "query");
        var mode = RequiredString(a, "mode");
        if (mode is not ("name" or "content")) throw new ArgumentException("mode must be name or content.");
        var root = a["root"]?.GetValue<string>() ?? _context.Profile;
        if (!Directory.Exists(root)) throw new ArgumentException("Search root does not exist.");
        var max = Math.Clamp(a["max_results"]?.GetValue<int>() ?? 100, 1, 1000);
        var context = Math.Clamp(a["context_lines"]?.GetValue<int>() ?? 0, 0, 5);
        // User excludes are added to FileSearch.DefaultSkip. Duplicates are dropped
        // case-insensitively, so "Bin" and "bin" count once.
        var exclude = FileSearch.DefaultSkip.Concat(
            a["exclude"]?.AsArray().Select(x => x!.GetValue<string>()) ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // MaxLinesPerFile equals max, so one file can never supply more lines than the whole
        // response allows.
        var search = new SearchQuery(query)
        {
            LookInside = mode == "content", MatchCase = Bool(a, "match_case"),
            ExactWords = Bool(a, "whole_word"), IsPattern = Bool(a, "regex"),
            IncludeHidden = Bool(a, "include_hidden"), Places = [Path.GetFullPath(root)],
            SkipFolders = exclude, MaxLinesPerFile = max
        };
        var rows = new JsonArray();
        var truncated = false;
        await foreach (var found in FileSearch.Search(search, ct))
        {
            // Checked when another match comes, so a total of exactly max is not truncated.
            if (rows.Count >= max) { truncated = true; break; }
            // A name match, or a file with no line hits, produces one row without line fields.
            if (found.Lines.Count == 0)
            {
                rows.Add(Match(found, null, context));
            }
            else
            {
                foreach (var hit in found.Lines)
                {
                    // Stops partway through a file. For example, with max 3, a first file with two
                    // hits fills 2 rows; a second file with two hits adds one row and then sets
                    // truncated.
                    if (rows.Count >= max) { truncated = true; break; }
                    rows.Add(Match(found, hit, context));
                }
            }
            // Lines beyond the kept max were found in this file, so more matches exist.
            if (found.Count > found.Lines.Count) { truncated = true; break; }
        }
        return new JsonObject { ["matches"] = rows, ["truncated"] = truncated };
    }

    private static JsonObject Match(FoundFile f, LineMatch? hit, int context)
    {
        var value = new JsonObject
        {
            ["path"] = f.Path, ["size"] = f.Size, ["modified"] = f.ModifiedUtc.ToUniversalTime().ToString("O")
        };
        if (hit is null) return value;
        value["line"] = hit.Number; value["text"] = hit.Text;
        if (context <= 0) return value;
        try
        {
            // The whole file is read again for each hit. If the read fails, the match is still
            // returned, just without before and after.
            var lines = File.ReadLines(f.Path).ToList();
            value["before"] = Array(lines.Skip(Math.Max(0, hit.Number - 1 - context)).Take(Math.Min(context, hit.Number - 1)).Select(x => (JsonNode)x));
            value["after"] = Array(lines.Skip(hit.Number).Take(context).Select(x => (JsonNode)x));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return value;
    }

    private static JsonObject ListFolder(JsonObject a)
    {
        // path is required and made absolute. sort defaults to name, and max_items defaults to 200
        // with a minimum of 1.
        var path = Path.GetFullPath(RequiredString(a, "path"));
        if (!Directory.Exists(path)) throw new ArgumentException("Folder does not exist.");
        var sort = a["sort"]?.GetValue<string>() ?? "name";
        var max = Math.Max(1, a["max_items"]?.GetValue<int>() ?? 200);
        // Inaccessible entries, system items and reparse points are skipped during enumeration;
        // hidden entries are filtered out after it. Folders are given size 0.
        var entries = new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint })
            .Where(x => (x.Attributes & FileAttributes.Hidden) == 0)
            .Select(x => x is DirectoryInfo ? (x, "folder", 0L) : (x, "file", ((FileInfo)x).Length));
        // An unknown sort value throws here, before any entry is enumerated.
        IEnumerable<(FileSystemInfo x, string kind, long size)> ordered = sort switch
        {
            "size" => entries.OrderByDescending(x => x.Item3),
            "modified" => entries.OrderByDescending(x => x.x.LastWriteTimeUtc),
            "name" => entries.OrderBy(x => x.x.Name, StringComparer.OrdinalIgnoreCase),
            _ => throw new ArgumentException("sort must be size, name or modified.")
        };
        // Taking one more than max shows whether further entries exist without returning them.
        var rows = ordered.Take(max + 1).ToList();
        return new JsonObject
        {
            ["entries"] = Array(rows.Take(max).Select(x => (JsonNode)new JsonObject
            {
                ["name"] = x.x.Name,
                ["path"] = x.x.FullName,
                ["kind"] = x.kind,
                ["size"] = x.size,
                ["size_text"] = Bytes.Format(x.size),
                ["modified"] = x.x.LastWriteTimeUtc.ToUniversalTime().ToString("O")
            })),
            ["truncated"] = rows.Count > max
        };
    }

    private async Task<JsonObject> Storage(JsonObject a, CancellationToken ct)
    {
        // The cached folder sizes are used unless refresh is set or no folder data was saved. A
        // rescan keeps the saved cleanup list.
        var scan = LastScan.Read(_context.LastScanPath);
        if (Bool(a, "refresh") || scan?.Folders is null)
        {
            var folders = (await StorageScan.BigFolders(_context.Profile, ct: ct)).ToList();
            scan = new LastScan(DateTime.UtcNow, folders, scan?.Cleanup);
            scan.Write(_context.LastScanPath);
        }
        var drives = _context.Drives();
        // For example, a profile at C:\Users\x gives root "C:\", trimmed to "C:". If no root is
        // found, "C:" is assumed.
        var profileRoot = Path.GetPathRoot(_context.Profile)?.TrimEnd('\\') ?? "C:";
        var slices = new List<UsageSlice>();
        foreach (var drive in drives)
            slices.AddRange(UsageSlices.For(drive, drive.Name.TrimEnd('\\').Equals(profileRoot, StringComparison.OrdinalIgnoreCase), scan.Folders ?? []));
        return new JsonObject
        {
            ["slices"] = Array(slices.Select((x, i) => (JsonNode)new JsonObject
            {
                // Slug appends the slice index, so repeated titles still get distinct ids.
                ["id"] = Slug(x.Name, i), ["title"] = x.Name, ["size"] = x.Bytes, ["size_text"] = Bytes.Format(x.Bytes)
            })),
            ["free"] = drives.Sum(x => x.Free),
            ["free_text"] = Bytes.Format(drives.Sum(x => x.Free)),
            ["drives"] = Array(drives.Select(DriveJson)),
            ["last_scan"] = scan.MeasuredUtc.ToUniversalTime().ToString("O")
        };
    }

    private JsonNode DriveJson(DriveRow d)
    {
        var value = new JsonObject
        {
            ["name"] = string.IsNullOrWhiteSpace(d.Label) ? d.Name : d.Label,
            ["root"] = DriveChanges.Root(d),
            ["external"] = d.IsExternal,
            ["total"] = d.Total,
            ["free"] = d.Free,
            ["free_text"] = Bytes.Format(d.Free)
        };
        // file_system is added only when the context reports a non-empty file system name for that
        // root.
        var system = _context.FileSystem(DriveChanges.Root(d));
        if (system is { Length: > 0 }) value["file_system"] = system;
        return value;
    }

    /// <summary>
    /// step must be preview, apply or undo; each value goes to its own handler.
    /// </summary>
    private async Task<JsonObject> MoveToDriveTool(JsonObject a, CancellationToken ct) => RequiredString(a, "step") switch
    {
        "preview" => MovePreview(a),
        "apply" => await MoveApply(a, ct),
        "undo" => await MoveUndo(a),
        _ => throw new ArgumentException("step must be preview, apply or undo.")
    };

    private JsonObject MovePreview(JsonObject a)
    {
        var drive = RequiredString(a, "drive");
        // Only an external drive that FindDrive resolves is accepted as a target.
        var target = FindDrive(drive)
            ?? throw new ArgumentException("drive is not an external drive Zenvador sees. Use a root from zenvador_storage drives with external true.");
        var paths = a["paths"]?.AsArray().Select(x => x!.GetValue<string>()).ToList()
            ?? throw new ArgumentException("Missing paths.");
        // Between 1 and 1000 paths are accepted; an absent list and an empty list give the same
        // error.
        if (paths.Count == 0) throw new ArgumentException("Missing paths.");
        if (paths.Count > 1_000) throw new ArgumentException("paths takes at most 1000 files.");
        // The destination folder name is computed now from local time and stored in the plan, so
        // apply writes to the same folder.
        var folder = DriveChanges.MoveFolder(target, DateTime.Now);
        var items = new List<string>();
        var skipped = new JsonArray();
        // Each raw path is normalized first. Invalid paths, folders, files already on the target
        // and case-insensitive duplicates are skipped with a reason, in that order of checks.
        foreach (var raw in paths)
        {
            string full;
            try { full = Path.GetFullPath(raw); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                skipped.Add(MoveSkip(raw, "not a valid path"));
                continue;
            }
            if (Directory.Exists(full)) skipped.Add(MoveSkip(raw, "folders don't move, only files"));
            else if (DriveChanges.IsOn(full, target)) skipped.Add(MoveSkip(raw, "already on this drive"));
            else if (items.Contains(full, StringComparer.OrdinalIgnoreCase)) skipped.Add(MoveSkip(raw, "listed twice"));
            else items.Add(full);
        }
        // Planning checks the files against the target's free space and file system. Items with a
        // Problem are reported as skipped, using their Message when present.
        var plan = MoveToDrive.Plan(items, folder, target.Free, _context.FileSystem(DriveChanges.Root(target)));
        var ready = plan.Items.Where(x => x.Problem is null).ToList();
        foreach (var item in plan.Items.Where(x => x.Problem is not null))
            skipped.Add(MoveSkip(item.Source, item.Message ?? item.Problem!.ToString()!));
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var expires = DateTime.UtcNow.AddMinutes(10);
        // Only the ready items are stored; the skipped ones are not retried at apply.
        _movePlans[id] = new DriveMovePlan(expires, DriveChanges.Root(target), folder, ready);
        return new JsonObject
        {
            ["step"] = "preview",
            ["drive"] = DriveChanges.Root(target),
            ["folder"] = folder,
            ["plan_id"] = id,
            ["expires"] = expires.ToString("O"),
            ["items"] = Array(ready.Select(MoveRow)),
            ["skipped"] = skipped,
            ["total_size"] = plan.RequiredBytes,
            ["total_text"] = Bytes.Format(plan.RequiredBytes),
            ["free"] = target.Free
        };
    }

    private async Task<JsonObject> MoveApply(JsonObject a, CancellationToken ct)
    {
        // Moves are gated by the same setting as cleanup.
        if (!_context.CleanupAllowed())
            throw new InvalidOperationException("Let agents clean up is off in Zenvador Settings (a move sends the originals to the Recycle Bin).");
        var id = RequiredString(a, "plan_id");
        // The plan is removed before its expiry is checked, so each plan_id works at most once,
        // even when it was expired.
        if (!_movePlans.Remove(id, out var state) || state.ExpiresUtc < DateTime.UtcNow)
            throw new InvalidOperationException("Unknown or expired plan_id. Run zenvador_move_to_drive with step preview again.");
        // The drive is looked up again by its stored root, and the items are planned again,
        // because free space or the source files may have changed since preview.
        var target = FindDrive(state.Root)
            ?? throw new InvalidOperationException("The drive is no longer connected. Nothing was moved.");
        var plan = MoveToDrive.Plan(state.Items.Select(x => x.Source), state.Folder, target.Free, _context.FileSystem(state.Root));
        var ready = plan.Items.Where(x => x.Problem is null).ToList();
        var failed = new JsonArray();
        foreach (var item in plan.Items.Where(x => x.Problem is not null))
            failed.Add(MoveSkip(item.Source, item.Message ?? item.Problem!.ToString()!));
        var mover = _context.Mover();
        // The move runs on the thread pool with the caller's cancellation token.
        var receipt = await Task.Run(() => mover.MoveAsync(
            new MovePlan(ready, ready.Sum(x => x.Bytes), plan.FreeBytes), state.Root, null, ct), ct);
        var moved = new JsonArray();
        var freed = 0L;
        foreach (var result in receipt.Results)
        {
            // freed counts only files whose status is Moved; every other status is listed as
            // failed with its error text.
            if (result.Status == MoveFileStatus.Moved) { moved.Add(MoveRow(result.Item)); freed += result.Item.Bytes; }
            else failed.Add(MoveSkip(result.Item.Source, result.Error ?? result.Status.ToString()));
        }
        // Ready items beyond the number of receipt results were never attempted. Skip assumes the
        // results follow ready's order, one per attempted item.
        foreach (var item in ready.Skip(receipt.Results.Count))
            failed.Add(MoveSkip(item.Source, "not copied: the drive was removed"));
        var undoId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        // An undo record is stored even when nothing was moved.
        _moveUndos[undoId] = new DriveMoveUndo(mover, receipt);
        McpSettings.Record("zenvador_move_to_drive", freed, _context.ActionLogPath);
        return new JsonObject
        {
            ["step"] = "apply",
            ["drive"] = state.Root,
            ["folder"] = state.Folder,
            ["moved"] = moved,
            ["failed"] = failed,
            ["undo_id"] = undoId,
            ["total_size"] = freed,
            ["total_text"] = Bytes.Format(freed)
        };
    }

    private async Task<JsonObject> MoveUndo(JsonObject a)
    {
        var id = RequiredString(a, "undo_id");
        // Each undo_id works once because it is removed before restoring.
        if (!_moveUndos.Remove(id, out var undo)) throw new InvalidOperationException("Unknown undo_id.");
        var restored = await Task.Run(() => undo.Mover.Undo(undo.Receipt));
        // Paths are compared case-insensitively. Original paths missing from the restored set are
        // listed as failed.
        var got = restored.ToHashSet(StringComparer.OrdinalIgnoreCase);
        McpSettings.Record("zenvador_move_to_drive", 0, _context.ActionLogPath);
        return new JsonObject
        {
            ["step"] = "undo",
            ["restored"] = Array(restored.Select(x => (JsonNode)new JsonObject { ["path"] = x })),
            ["failed"] = Array(undo.Receipt.OriginalPaths.Where(x => !got.Contains(x)).Select(x =>
                (JsonNode)MoveSkip(x, "could not restore from the Recycle Bin")))
        };
    }

    private DriveRow? FindDrive(string root)
    {
        string full;
        // A bare "E:" gets a backslash first, so GetFullPath yields the drive root rather than the
        // current directory on E. Trailing backslashes are trimmed on both sides before comparing,
        // so "E:\" matches a drive rooted at "E:".
        try { full = Path.GetFullPath(root.Length == 2 && root[1] == ':' ? root + "\\" : root).TrimEnd('\\'); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // Only external drives can match; an unparseable root returns null.
        return _context.Drives().FirstOrDefault(d =>
            d.IsExternal && DriveChanges.Root(d).TrimEnd('\\').Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<JsonObject> CleanupScan(JsonObject a, CancellationToken ct)
    {
        var scan = LastScan.Read(_context.LastScanPath);
        // Without refresh, the saved cleanup list is returned as-is. Optional groups filter it by
        // exact names, and unknown group names simply match nothing.
        if (!Bool(a, "refresh") && scan?.Cleanup is not null)
        {
            var cached = scan.Cleanup;
            HashSet<string>? got = null;
            if (a["groups"] is { } node)
                got = node.AsArray().Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            return new JsonObject
            {
                ["items"] = Array(cached.Select(CleanupRow).Where(x => got is null || got.Contains(x["group"]!.GetValue<string>()))),
                ["last_scan"] = scan.MeasuredUtc.ToUniversalTime().ToString("O")
            };
        }

        // Test mode reports a Recycle Bin size of 0 and skips the Docker check.
        var found = await Task.Run(() => CleanupScanner.Scan(
            CleanupLocationsForMcp(), DateTime.UtcNow,
            _context.TestRoot is null ? RecycleBin.TotalBytes() : 0,
            ct, _context.TestRoot is null ? (Func<string>)SmartChecks.DockerDf : null), ct);
        // The new scan keeps the saved folder sizes. It is read back so that last_scan shows the
        // stored timestamp.
        new LastScan(DateTime.UtcNow, scan?.Folders, found).Write(_context.LastScanPath);
        scan = LastScan.Read(_context.LastScanPath);
        HashSet<string>? groups = null;
        if (a["groups"] is { } groupsNode)
            groups = groupsNode.AsArray().Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        var items = found.Select(CleanupRow).Where(x => groups is null || groups.Contains(x["group"]!.GetValue<string>()));
        return new JsonObject { ["items"] = Array(items), ["last_scan"] = scan?.MeasuredUtc.ToUniversalTime().ToString("O") };
    }

    private JsonObject CleanupPreview(JsonObject a)
    {
        // Each id must equal ItemId(Group(kind), path) for an item in the last saved scan.
        var ids = a["item_ids"]?.AsArray().Select(x => x!.GetValue<string>()).ToList() ?? throw new ArgumentException("Missing item_ids.");
        if (ids.Count == 0) throw new ArgumentException("item_ids must not be empty.");
        // ToDictionary throws ArgumentException if two scanned items share the same group and
        // path; Call turns that into an isError result.
        var known = (LastScan.Read(_context.LastScanPath)?.Cleanup ?? []).ToDictionary(x => ItemId(Group(x.Kind), x.Path), StringComparer.Ordinal);
        var planned = new List<PlannedItem>();
        var skipped = new JsonArray();
        foreach (var id in ids)
        {
            if (!known.TryGetValue(id, out var item)) { skipped.Add(new JsonObject { ["id"] = id, ["why"] = "not found in the last scan" }); continue; }
            if (!CanApply(item, out var why)) { skipped.Add(new JsonObject { ["id"] = id, ["why"] = why }); continue; }
            // Size is measured again now rather than taken from the scan. A negative size means
            // the path is gone or could not be read.
            var size = CurrentSize(item.Path);
            if (size < 0) { skipped.Add(new JsonObject { ["id"] = id, ["why"] = "path no longer exists" }); continue; }
            planned.Add(new PlannedItem(id, item.Path, size, item.Also ?? []));
        }
        // A plan is stored even when every id was skipped; applying it then moves nothing.
        var planId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var expires = DateTime.UtcNow.AddMinutes(10);
        _plans[planId] = new CleanupPlan(expires, planned);
        return new JsonObject
        {
            ["plan_id"] = planId,
            ["items"] = Array(planned.Select(PlanRow)),
            ["total_size"] = planned.Sum(x => x.Size),
            ["total_text"] = Bytes.Format(planned.Sum(x => x.Size)),
            ["skipped"] = skipped,
            ["expires"] = expires.ToString("O")
        };
    }

    private async Task<JsonObject> CleanupApply(JsonObject a)
    {
        // Apply refuses to run unless the setting is on. The plan is removed before its expiry is
        // checked, so a plan_id works only once.
        if (!_context.CleanupAllowed()) throw new InvalidOperationException("Let agents clean up is off in Zenvador Settings.");
        var planId = RequiredString(a, "plan_id");
        if (!_plans.Remove(planId, out var plan) || plan.ExpiresUtc < DateTime.UtcNow) throw new InvalidOperationException("Unknown or expired plan_id. Run cleanup_preview again.");
        var moved = new JsonArray();
        var failed = new JsonArray();
        var paths = new List<string>();
        long freed = 0;
        var started = DateTime.UtcNow;
        foreach (var item in plan.Items)
        {
            // Each path is checked again, since it may have vanished during the preview window.
            if (CurrentSize(item.Path) < 0)
            {
                failed.Add(Failed(item.Id, "path no longer exists"));
                continue;
            }
            // Recycling runs through RecycleBin.OnStaThread. A failed recycle leaves the item out
            // of moved, paths and freed.
            var ok = await RecycleBin.OnStaThread(() => RecycleBin.Recycle(item.Path));
            if (!ok)
            {
                failed.Add(Failed(item.Id, "could not move to the Recycle Bin"));
                continue;
            }
            // The Also paths are recycled only after the main path succeeds. Their results are
            // ignored, and they are not added to the undo list.
            foreach (var also in item.Also)
                await RecycleBin.OnStaThread(() => RecycleBin.Recycle(also));
            moved.Add(PlanRow(item));
            paths.Add(item.Path);
            // freed uses the size measured at preview, not at apply.
            freed += item.Size;
        }
        var undoId = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _undos[undoId] = new UndoState(started, paths);
        McpSettings.Record("zenvador_cleanup_apply", freed, _context.ActionLogPath);
        return new JsonObject
        {
            ["moved"] = moved,
            ["failed"] = failed,
            ["undo_id"] = undoId,
            ["freed"] = freed,
            ["freed_text"] = Bytes.Format(freed)
        };
    }

    private async Task<JsonObject> CleanupUndo(JsonObject a)
    {
        var undoId = RequiredString(a, "undo_id");
        if (!_undos.Remove(undoId, out var undo)) throw new InvalidOperationException("Unknown undo_id.");
        // Restores only entries in the user's bin folders that match the recorded paths and were
        // recycled since StartedUtc. Paths not restored are reported as failed.
        var restored = await Task.Run(() => RecycleBin.Restore(RecycleBin.UserBinFolders(), undo.Paths, undo.StartedUtc));
        var got = restored.ToHashSet(StringComparer.OrdinalIgnoreCase);
        McpSettings.Record("zenvador_cleanup_undo", 0, _context.ActionLogPath);
        return new JsonObject
        {
            ["restored"] = Array(restored.Select(x => (JsonNode)new JsonObject { ["path"] = x })),
            ["failed"] = Array(undo.Paths.Where(x => !got.Contains(x)).Select(x => (JsonNode)new JsonObject { ["path"] = x, ["why"] = "could not restore from the Recycle Bin" }))
        };
    }

    private CleanupLocations CleanupLocationsForMcp()
    {
        // Without a test root, the real per-user locations are used; with one, every location sits
        // under that root.
        if (_context.TestRoot is null) return CleanupLocations.ForThisUser();
        var root = Path.GetFullPath(_context.TestRoot);
        return new CleanupLocations(Path.Combine(root, "Temp"), Path.Combine(root, "Downloads"),
            Path.Combine(root, "LocalAppData"), Path.Combine(root, "Windows"), root, [Path.Combine(root, "proj")]);
    }

    /// <summary>
    /// The id is stable across scans for the same group and path, which lets preview find items
    /// from the scan's rows.
    /// </summary>
    private static JsonObject CleanupRow(CleanupItem x)
    {
        var group = Group(x.Kind);
        var result = new JsonObject
        {
            ["id"] = ItemId(group, x.Path), ["group"] = group, ["title"] = x.Name, ["path"] = x.Path,
            ["size"] = x.Bytes, ["size_text"] = Bytes.Format(x.Bytes), ["reason"] = x.Reason,
            ["recommendation"] = Recommendation(x)
        };
        if (x.Note is not null) result["note"] = x.Note.Why;
        return result;
    }

    /// <summary>
    /// Several kinds share a group. For example, AndroidSdk and AndroidEmulator both map to
    /// dev_android_emulators, and any unlisted kind falls into caches_old.
    /// </summary>
    private static string Group(CleanupKind kind) => kind switch
    {
        CleanupKind.OldInstaller => "downloads_installers",
        CleanupKind.Temp => "caches_old",
        CleanupKind.ErrorReport => "logs_old",
        CleanupKind.DevCache => "dev_package_caches",
        CleanupKind.BuildOutput => "dev_build_outputs",
        CleanupKind.AndroidEmulator or CleanupKind.AndroidSdk => "dev_android_emulators",
        CleanupKind.MoreCache => "dev_tool_downloads",
        CleanupKind.Docker or CleanupKind.VirtualDisk => "dev_docker",
        CleanupKind.UpdateLeftover or CleanupKind.RecycleBin => "caches_old",
        _ => "caches_old"
    };

    private static string Recommendation(CleanupItem x)
    {
        // An item that can't be removed, or that needs a command, is "manual". Otherwise it is
        // "delete" when picked by default, else "keep".
        if (!x.CanRemove || x.Command is not null) return "manual";
        return x.PickedByDefault ? "delete" : "keep";
    }

    private static bool CanApply(CleanupItem x, out string why)
    {
        // Uses the same condition as the "manual" recommendation, so preview skips exactly those
        // items.
        if (!x.CanRemove || x.Command is not null) { why = "run this in Zenvador"; return false; }
        why = "";
        return true;
    }

    /// <summary>
    /// Hashes the group, a newline and the path with SHA-1, then keeps the first 16 hex characters.
    /// The path is hashed as given, so the same path with different casing gets a different id.
    /// </summary>
    private static string ItemId(string group, string path)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(group + "\n" + path))).ToLowerInvariant()[..16];

    /// <summary>
    /// Returns -1 when the path is missing or unreadable. An empty file returns 0 and still counts
    /// as present. Folders are sized recursively by StorageScan.FolderSize.
    /// </summary>
    private static long CurrentSize(string path)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (Directory.Exists(path)) return StorageScan.FolderSize(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return -1;
    }

    private static JsonObject PlanRow(PlannedItem x) => new() { ["id"] = x.Id, ["path"] = x.Path, ["size"] = x.Size };
    private static JsonObject Failed(string id, string why) => new() { ["id"] = id, ["why"] = why };
    private static JsonObject MoveRow(MovePlanItem x) => new()
        { ["path"] = x.Source, ["target"] = x.Destination, ["size"] = x.Bytes };
    private static JsonObject MoveSkip(string path, string why) => new() { ["path"] = path, ["why"] = why };

    /// <summary>
    /// Each response is serialized onto a single line, matching the line-based reading in RunAsync.
    /// </summary>
    private async Task Reply(JsonObject response) => await _writer.WriteLineAsync(response.ToJsonString(Json));

    /// <summary>
    /// An empty string counts as missing and raises the same ArgumentException.
    /// </summary>
    private static string RequiredString(JsonObject a, string name) => a[name]?.GetValue<string>() is { Length: > 0 } value ? value : throw new ArgumentException($"Missing {name}.");
    /// <summary>
    /// An absent or JSON null value reads as false.
    /// </summary>
    private static bool Bool(JsonObject a, string name) => a[name]?.GetValue<bool>() == true;
    private static string Root(string path) => path.EndsWith('\\') ? path : path + "\\";

    /// <summary>
    /// Lowercases the text, turns every non-letter, non-digit into '_', trims edge underscores and
    /// appends the index. Example: "Apps &amp; Games" at index 2 becomes "apps___games_2".
    /// </summary>
    private static string Slug(string text, int i)
        => string.Concat(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_')).Trim('_') + $"_{i}";

    /// <summary>
    /// Null values are kept and serialize as JSON null.
    /// </summary>
    private static JsonArray Array(IEnumerable<JsonNode?> values)
    {
        var result = new JsonArray();
        foreach (var value in values) result.Add(value);
        return result;
    }

    private static JsonArray LoadTools()
    {
        // The resource must contain a top-level "tools" array, which is returned as-is.
        using var stream = typeof(McpServer).Assembly.GetManifestResourceStream("Zenvador.Core.Mcp.tools.json") ?? throw new InvalidOperationException("Embedded MCP tools are missing.");
        return JsonNode.Parse(stream)?["tools"]?.AsArray() ?? throw new InvalidOperationException("Embedded MCP tools are invalid.");
    }
}
