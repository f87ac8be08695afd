/*
 * Decides which build output folders, idle Android emulator images and Docker leftovers are worth
 * offering for cleanup, and words the reason for each. ProjectDirs walks code roots depth-first
 * and yields every directory that holds a marker file from BuildOutputs. BuildOutputReason and
 * EmulatorReason accept an item only when it is large enough and idle long enough. On the Docker
 * side, DockerDf runs `docker system df` and adds creation times to unused volumes with one
 * `docker volume inspect` call. ParseDockerUsage reads that report, including the CreatedAt it
 * writes, and DockerItems turns the parsed usage into CleanupItem entries carrying docker
 * commands.
 */
namespace Zenvador.Core;

using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Per-item checks for build output, Android emulators, extra caches and Docker.</summary>
public static class SmartChecks
{
    /// <summary>Build output below this size is not worth offering.</summary>
    public const long BuildOutputMinBytes = 20L * 1024 * 1024;

    /// <summary>Docker volumes and images below this size are not offered.</summary>
    public const long DockerItemMinBytes = 10L * 1024 * 1024;

    /// <summary>How long build output must sit unused before Zenvador offers to remove it.</summary>
    public static readonly TimeSpan BuildOutputAge = TimeSpan.FromDays(30);

    /// <summary>Output folders, the files that prove their parent is a project, and what makes them again.</summary>
    public static readonly (string Folder, string[] Markers, string Tool)[] BuildOutputs =
    {
        ("node_modules", ["package.json"], "npm install"),
        (".next", ["package.json"], "the next build"),
        ("obj", ["*.csproj", "*.fsproj", "*.vbproj"], "the next build"),
        ("bin", ["*.csproj", "*.fsproj", "*.vbproj"], "the next build"),
        ("target", ["Cargo.toml", "pom.xml"], "the next build"),
        (".gradle", ["build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts"], "the next build"),
        ("build", ["build.gradle", "build.gradle.kts"], "the next build")
    };

    /// <summary>Why the item was offered, including its age; null when it is too small or too recent.</summary>
    public static string? BuildOutputReason(string output, string tool, long bytes, DateTime lastUsedUtc, DateTime nowUtc)
    {
        // Both limits must be met: at least 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes) and idle
        // at least 30 days. A 25 MB folder last used 45 days ago passes, while the same folder
        // used 10 days ago, or a 5 MB one used a year ago, gives null.
        if (bytes < BuildOutputMinBytes || nowUtc - lastUsedUtc < BuildOutputAge)
        {
            return null;
        }

        // The day count comes from CleanupRules.DaysOld, and Days picks the singular or plural
        // form, so the text reads like "obj of a project not built for 45 days. Made again by the
        // next build."
        return $"{output} of a project not built for {Days(CleanupRules.DaysOld(lastUsedUtc, nowUtc))}. Made again by {tool}.";
    }

    /// <summary>What to weigh before removing the build output of the given project.</summary>
    public static CheckNote BuildOutputNote(string project) => new(
        "Nothing in this build folder changed for a month or more. It is made from the project's source in " + project + ", not written by hand.",
        "Do you still run this project often? The next build or install takes longer once while it is made again.",
        "Move to Recycle Bin. Your source files stay where they are.");

    /// <summary>Directories worth scanning for build output, in listing order.</summary>
    public static readonly string[] CodeRootNames =
        ["source", "repos", "projects", "Projects", "code", "dev", "src", "git", "GitHub"];

    /// <summary>Reads what can be read and skips system folders and links.</summary>
    private static readonly EnumerationOptions Top = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
    };

    /// <summary>Folders the walk never enters: vendored deps, version control, and Windows' own machinery.</summary>
    private static readonly HashSet<string> NeverEnter = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "AppData", "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin"
    };

    /// <summary>Every project directory under the roots, in one walk no matter how many checks ask.</summary>
    public static IEnumerable<string> ProjectDirs(IEnumerable<string> roots, int depth = 3, CancellationToken ct = default)
    {
        // Holds full, case-insensitive paths already handled, so a directory pushed twice from
        // overlapping roots or spelled two ways is processed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An explicit stack instead of recursion gives a depth-first walk. Roots that don't exist
        // are dropped, and the rest start at depth 0. Because this is an iterator, nothing runs
        // until the caller enumerates it.
        var stack = new Stack<(string Dir, int Depth)>(
            roots.Where(Directory.Exists).Select(r => (r, 0)));
        while (stack.Count > 0)
        {
            // Cancellation is checked once per directory popped, so a long walk stops between
            // directories.
            ct.ThrowIfCancellationRequested();
            var (dir, d) = stack.Pop();
            // A code dir reached two ways (registry plus a known name) is walked once.
            if (!seen.Add(Path.GetFullPath(dir)))
            {
                continue;
            }

            // A directory counts as a project when it holds the markers of any BuildOutputs entry,
            // such as a package.json or a *.csproj. It is yielded and its children are still
            // walked, so nested projects are found too.
            if (BuildOutputs.Any(b => HasMarker(dir, b.Markers)))
            {
                yield return dir;
            }

            // With the default depth 3, a root's great-grandchildren are still tested for markers,
            // but their own children are never listed.
            if (d >= depth)
            {
                continue;
            }

            string[] children;
            try
            {
                // Top skips system folders and reparse points, so junctions and symlinks are not
                // followed and can't lead the walk in circles; unreadable entries are passed over.
                children = Directory.GetDirectories(dir, "*", Top);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A directory that vanished or denies listing is dropped without ending the whole
                // walk.
                continue;
            }

            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                // Output folders themselves (bin, obj, target, build and the rest), hidden
                // dot-folders and the NeverEnter names are not descended into, so their contents
                // are never examined as projects.
                if (NeverEnter.Contains(name) || name.StartsWith('.') || BuildOutputs.Any(b => b.Folder.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                stack.Push((child, d + 1));
            }
        }
    }

    /// <summary>
    /// Checks only the directory itself, not its subfolders. A pattern with '*' such as *.csproj
    /// needs one matching file, and any other marker needs that exact file name. I/O or access
    /// errors count as no marker.
    /// </summary>
    public static bool HasMarker(string dir, string[] markers)
    {
        try
        {
            return markers.Any(m => m.Contains('*') ? Directory.EnumerateFiles(dir, m).Any() : File.Exists(Path.Combine(dir, m)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>What to weigh before removing an unused Android emulator.</summary>
    public static readonly CheckNote EmulatorNote = new(
        "Its disk files have not changed for a month or more, so it has not been started.",
        "Does it hold test data or a setup you want to keep (accounts, installed apps)? Those go with it.",
        "Move to Recycle Bin. Make a fresh one in Android Studio > Device Manager when you need it.");

    /// <summary>Machinery that quietly grows and is safe to move.</summary>
    public static readonly (string RelativePath, bool UnderProfile, string Name, string Meaning, CheckNote Note)[] MoreCaches =
    {
        (@".gradle\caches", true, "Gradle caches", "Libraries Gradle downloaded for Android and Java builds. The next build downloads what it needs again.",
            new CheckNote("Gradle keeps every version of every library a build ever used.", "Are you working offline soon? The next build needs the internet to download them again.", "Move to Recycle Bin.")),
        ("ms-playwright", false, "Playwright browsers", "Browsers Playwright downloaded for tests. `npx playwright install` downloads them again.",
            new CheckNote("Only Playwright tests use these browsers; your own browsers are elsewhere.", "Do your tests run on this PC? They fail until you run `npx playwright install` again.", "Move to Recycle Bin if you don't run browser tests here.")),
        (@".cache\huggingface", true, "Hugging Face models", "AI models downloaded by Python tools. They download again the next time a script loads them.",
            new CheckNote("These are copies of models published online.", "Models are big downloads. Do you use them often, or on a slow connection?", "Keep the ones you use; move the rest to Recycle Bin.")),
    };

    /// <summary>Why the image was offered, including its age; null when it is empty or too recent.</summary>
    public static string? EmulatorReason(long bytes, DateTime lastUsedUtc, DateTime nowUtc)
    {
        // Unlike build output there is no size floor: any non-empty image idle at least 30 days is
        // offered.
        if (bytes == 0 || nowUtc - lastUsedUtc < EmulatorAge)
        {
            return null;
        }

        return $"Android emulator not started for {Days(CleanupRules.DaysOld(lastUsedUtc, nowUtc))}. Android Studio can make a new one in a minute.";
    }

    /// <summary>How long an Android image must be unstarted before Zenvador offers it.</summary>
    public static readonly TimeSpan EmulatorAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Gives "1 day" for 1 and "N days" for anything else, including 0.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    /// <summary><c>796.6MB</c>-style sizes (docker's); 0 when not understood.</summary>
    public static long ParseDockerSize(string s)
    {
        // Only the first space-separated word counts, so "1.2GB (virtual 3GB)" is read as "1.2GB".
        s = s.Split(' ')[0].Trim();
        // Multi-letter suffixes are tried before the bare "B", which every other suffix also ends
        // with. Factors are decimal, so "796.6MB" becomes 796.6 × 1e6 = 796,600,000 bytes.
        foreach (var (suffix, factor) in new[] { ("TB", 1e12), ("GB", 1e9), ("MB", 1e6), ("kB", 1e3), ("KB", 1e3), ("B", 1d) })
        {
            // The invariant culture keeps the dot as the decimal point whatever the machine's
            // locale. A suffix whose remaining text isn't a number falls through to the next
            // suffix, and finally to 0.
            if (s.EndsWith(suffix, StringComparison.Ordinal) && double.TryParse(s[..^suffix.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                // The cast truncates toward zero, dropping fractions of a byte.
                return (long)(v * factor);
            }
        }

        return 0;
    }

    /// <summary>What <c>docker system df -v --format json</c> reports that is safe to remove.</summary>
    public sealed record DockerUsage(long BuildCacheBytes, List<DockerVolume> UnusedVolumes, List<DockerImage> UnusedImages);

    /// <summary>
    /// CreatedUtc stays null when docker gave no readable creation time.
    /// </summary>
    public sealed record DockerVolume(string Name, long Bytes, DateTime? CreatedUtc);

    /// <summary>
    /// Tags holds "repo:tag" or bare "repo" strings and is empty for untagged images.
    /// </summary>
    public sealed record DockerImage(string Id, string[] Tags, long Bytes, DateTime? CreatedUtc);

    /// <summary>Unused volumes, unused images, and reclaimable build cache.</summary>
    public static DockerUsage ParseDockerUsage(string output)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(output);
            // Clone copies the root out of the document, which is disposed when the using scope
            // ends; without it the element could not be read afterwards.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed output yields an empty usage instead of an exception, so a broken docker
            // reply just offers nothing.
            return new DockerUsage(0, [], []);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return new DockerUsage(0, [], []);
        }

        // A missing or non-array property becomes an empty sequence, and Str returns "" for a
        // missing or non-string value, so every filter below compares plain strings.
        IEnumerable<JsonElement> List(string name) =>
            root.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];

        static string Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // Build cache entries whose InUse isn't the string "true" are summed. Their Size strings
        // go through ParseDockerSize, so unreadable sizes add 0.
        var buildCache = List("BuildCache").Where(b => Str(b, "InUse") != "true").Sum(b => ParseDockerSize(Str(b, "Size")));
        // Volumes count as unused only when Links is exactly "0". Nameless ones are dropped
        // because the later remove command needs the name.
        var volumes = List("Volumes")
            .Where(v => Str(v, "Links") == "0" && Str(v, "Name") != "")
            .Select(v => new DockerVolume(Str(v, "Name"), ParseDockerSize(Str(v, "Size")), ParseDockerDate(Str(v, "CreatedAt"))))
            .ToList();
        // An image with several tags is listed once per tag; each ID is one image, its tags are aliases of it.
        var images = List("Images")
            .Where(i => Str(i, "Containers") == "0" && Str(i, "ID") != "")
            .GroupBy(i => Str(i, "ID"))
            .Select(g => new DockerImage(
                g.Key,
                g.Select(i => (Repo: Str(i, "Repository"), Tag: Str(i, "Tag")))
                    .Where(t => t.Repo is not "" and not "<none>")
                    .Select(t => t.Tag is not "" and not "<none>" ? $"{t.Repo}:{t.Tag}" : t.Repo)
                    .Distinct()
                    .ToArray(),
                g.Max(i => { var u = Str(i, "UniqueSize"); return ParseDockerSize(u is { Length: > 0 } ? u : Str(i, "Size")); }),
                ParseDockerDate(Str(g.First(), "CreatedAt"))))
            .ToList();
        return new DockerUsage(buildCache, volumes, images);
    }

    /// <summary>Docker's <c>CreatedAt</c> ("2023-09-19 22:52:23 -0700 PDT"); null when not understood.</summary>
    public static DateTime? ParseDockerDate(string s)
    {
        // An empty string, which Str yields for a missing CreatedAt, means unknown.
        if (s == "")
        {
            return null;
        }

        var words = s.Split(' ');
        // Rebuilds "date time offset" from the first three words and cuts any fractional seconds
        // off the time. The trailing zone abbreviation is dropped because the exact format has no
        // field for it.
        if (words.Length >= 3 &&
            DateTimeOffset.TryParseExact($"{words[0]} {words[1].Split('.')[0]} {words[2]}", "yyyy-MM-dd HH:mm:ss zzz",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var o))
        {
            return o.UtcDateTime;
        }

        // Fallback for other layouts; a string without an offset is taken as UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var o2) ? o2.UtcDateTime : null;
    }

    /// <summary>
    /// Builds the ", made …" clause appended inside item descriptions. It returns "" when the
    /// creation time is unknown, so the sentence still reads.
    /// </summary>
    private static string Made(DateTime? createdUtc, DateTime nowUtc)
    {
        if (createdUtc is not { } made)
        {
            return "";
        }

        var d = CleanupRules.DaysOld(made, nowUtc);
        // Ages under 60 days are counted in days (0 reads "today"), under 730 in 30-day months,
        // and beyond that in 365-day years. So 45 gives "45 days ago", 90 gives "3 months ago" and
        // 800 gives "2 years ago".
        var age = d < 60 ? (d == 0 ? "today" : Days(d) + " ago") : d < 730 ? $"{d / 30} months ago" : $"{d / 365} years ago";
        return $", made {age}";
    }

    /// <summary>The selectable items behind the safe part of <c>docker system df</c>.</summary>
    /// <remarks>Logic separated for testing; what <see cref="DockerDf"/> adds is the volumes' creation times.</remarks>
    public static List<CleanupItem> DockerItems(DockerUsage usage, DateTime nowUtc)
    {
        var items = new List<CleanupItem>();
        // Build cache has its own 100 MiB floor, higher than the 10 MiB used for volumes and
        // images, and is offered as one item.
        if (usage.BuildCacheBytes >= 100 * 1024 * 1024)
        {
            // The prune filter until=168h (7 × 24 hours) matches the one-week wording in the text.
            items.Add(new CleanupItem("docker:build-cache", "Docker build cache", usage.BuildCacheBytes, CleanupKind.Docker,
                "Layers Docker kept from earlier image builds. Builds older than a week are made again when needed.", true, null, Command: ["builder", "prune", "-f", "--filter", "until=168h"],
                Note: new("Only build steps older than 7 days are removed; recent builds stay fast.",
                    "Removed by Docker itself, so Undo can't bring it back. Fine for build cache.",
                    "Remove with Docker."), true));
        }

        // Within each group items are added largest first, and the groups come in order: build
        // cache, then volumes, then images.
        foreach (var v in usage.UnusedVolumes.Where(v => v.Bytes >= DockerItemMinBytes).OrderByDescending(v => v.Bytes))
        {
            // A 64-hex name is docker's anonymous volume: it has no human name.
            var anonymous = v.Name.Length == 64 && v.Name.All(Uri.IsHexDigit);
            // The "docker:volume:" prefix plus the full name gives each item its own id. An
            // anonymous volume shows only its first 12 hex characters.
            items.Add(new CleanupItem(
                "docker:volume:" + v.Name,
                anonymous ? $"Volume {v.Name[..12]} (no name)" : $"Volume {v.Name}",
                v.Bytes,
                CleanupKind.Docker,
                $"Data volume no container uses{Made(v.CreatedUtc, nowUtc)}. It may hold a database, so Zenvador never ticks it for you.",
                true, null, Command: ["volume", "rm", v.Name],
                Note: new("No container, running or stopped, mounts this volume.",
                    "Does any old project still need this data? Docker volumes often hold databases, and Undo can't bring them back.",
                    "Keep it unless you are sure; dump any database you need first."), false));
        }

        foreach (var i in usage.UnusedImages.Where(i => i.Bytes >= DockerItemMinBytes).OrderByDescending(i => i.Bytes))
        {
            // IDs may carry a "sha256:" prefix. Stripping it makes the displayed short ID the
            // first 12 characters of the digest, and Math.Min avoids slicing past a shorter ID.
            var shortId = i.Id.Replace("sha256:", "");
            // A tagged image is removed by its tags, each passed as its own argument; an untagged
            // one is removed by ID.
            items.Add(new CleanupItem(
                "docker:image:" + i.Id,
                i.Tags.Length > 0 ? $"Image {string.Join(", ", i.Tags)}" : $"Image {shortId[..Math.Min(12, shortId.Length)]} (no tag)",
                i.Bytes,
                CleanupKind.Docker,
                $"Image no container uses{Made(i.CreatedUtc, nowUtc)}. Docker pulls it again when you run it.",
                true, null, Command: ["image", "rm", .. i.Tags.Length > 0 ? i.Tags : [i.Id]],
                Note: new("No container on this PC, running or stopped, uses this image.",
                    "Removed by Docker itself, so Undo can't bring it back. An image you built yourself and never pushed is gone for good.",
                    "Remove with Docker if the image lives in a registry or you can build it again."), false));
        }

        return items;
    }

    /// <summary>
    /// Runs docker with the arguments added one by one to ArgumentList, so no shell quoting is
    /// involved. It returns stdout only when docker exits with code 0 within timeoutMs, and every
    /// handled failure becomes null.
    /// </summary>
    private static string? Docker(string[] args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo("docker")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using var p = Process.Start(psi);
            if (p is null)
            {
                return null;
            }

            // Both streams are drained asynchronously while waiting, so a child that fills an
            // output pipe can't stall and run into the timeout.
            var stdout = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try
                {
                    // Kill throws InvalidOperationException when the process already exited
                    // between the wait and the kill; that case is ignored.
                    p.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                return null;
            }
            // After a completed wait the exit code decides. Result blocks until stdout has been
            // read to the end.
            return p.ExitCode == 0 ? stdout.Result : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Win32Exception is what Process.Start raises when the docker executable can't be
            // found or started.
            return null;
        }
    }

    /// <summary>Runs a docker command to the end, allowing up to ten minutes; pruning and copying can outlast the scan's limit.</summary>
    public static bool RunDocker(string[] args)
    {
        // Uses the same launch and kill handling as Docker, but the output is only drained, never
        // returned, so the caller learns only success or failure.
        try
        {
            var psi = new ProcessStartInfo("docker") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using var p = Process.Start(psi);
            if (p is null)
            {
                return false;
            }

            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(600_000))
            {
                try
                {
                    p.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                return false;
            }

            // Waits for both readers to finish before the exit code is read.
            Task.WaitAll(stdout, stderr);
            return p.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The report with each unused volume's creation time filled in; keeps everything else as docker wrote it.</summary>
    public static string? DockerDf()
    {
        // "{{json .}}" prints the whole report as one JSON object, and 20 seconds bounds the call.
        // Any failure returns null, so there is no report at all.
        var dfJson = Docker(["system", "df", "-v", "--format", "{{json .}}"], 20_000);
        if (dfJson is null)
        {
            return null;
        }

        try
        {
            var root = JsonNode.Parse(dfJson);
            // Without a Volumes array, docker's text is returned untouched.
            if (root?["Volumes"] is not JsonArray vols)
            {
                return dfJson;
            }

            // Casting a non-string Links to string throws InvalidOperationException, which the
            // catch below turns into returning the raw report.
            var unused = vols.OfType<JsonObject>().Where(v => (string?)v["Links"] == "0" && v["Name"] is not null).ToList();
            if (unused.Count == 0)
            {
                return dfJson;
            }

            // One inspect call covers all unused volumes and prints one "name<TAB>created" line
            // per volume, instead of starting one process per volume.
            var insp = new List<string> { "volume", "inspect", "--format", "{{.Name}}\t{{.CreatedAt}}" };
            insp.AddRange(unused.Select(v => (string)v["Name"]!));
            // If inspect fails or passes its 8-second limit, the empty string yields no lines, and
            // the report comes back without creation times.
            foreach (var line in (Docker(insp.ToArray(), 8000) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var p = line.Split('\t');
                // Lines that don't split into exactly two fields are skipped, as are names that
                // match no unused volume.
                if (p.Length == 2)
                {
                    var match = unused.FirstOrDefault(v => (string?)v["Name"] == p[0]);
                    if (match is not null)
                    {
                        // The time is stored as docker wrote it. ParseDockerUsage reads this
                        // CreatedAt property and hands it to ParseDockerDate.
                        match["CreatedAt"] = p[1];
                    }
                }
            }

            return root.ToJsonString();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // If the report can't be handled, the unmodified docker output is returned, so its
            // volumes just lack creation times.
            return dfJson;
        }
    }
}
