/*
 * Builds fixed, in-memory rows for the app's pages: drives, a move plan, folder sizes, search
 * hits, an explorer tree, cleanup finds, files to send, nearby and paired devices, cloud accounts,
 * a cloud store, and archive files and index entries. Each method is static and stands alone, so
 * no call order is needed. Most methods build a new list on every call. Times are set relative to
 * DateTime.UtcNow, so ages stay the same from run to run while absolute times move. The only
 * shared state is the size and home-path constants, and DriveSource exposes Drives() through
 * IDriveSource.
 */
using System.IO;
using Zenvador.Core;
using Zenvador.Core.Archive;
using Zenvador.Core.Drives;
using Zenvador.Core.Link;
using Zenvador.Core.Cloud;

namespace Zenvador;

/// <summary>
/// Sample rows for the skeleton: stand-ins for the real engine.
/// </summary>
public static class SampleData
{
    const long GB = 1024L * 1024 * 1024;
    /// <summary>
    /// One binary megabyte, 1,048,576 bytes. Because it is a long, int counts multiplied by it give
    /// long results: for example, 98 * MB is 102,760,448.
    /// </summary>
    const long MB = 1024L * 1024;
    /// <summary>
    /// Root for most paths built below, joined with subfolders by string concatenation.
    /// </summary>
    const string Home = @"C:\Users\Maya";

    /// <summary>
    /// The two numbers in each row are byte counts, with their binary-gigabyte values noted beside
    /// them. Only the E:\ row sets the final flag.
    /// </summary>
    public static IReadOnlyList<DriveRow> Drives() =>
    [
        new("C:\\", "Windows", 511_101_108_224 /* 476 GB */, 126_701_535_232 /* 118 GB */, false),
        new("D:\\", "Data", 999_653_638_144 /* 931 GB */, 431_644_213_248 /* 402 GB */, false),
        new("E:\\", "SANDISK", 62_277_025_792 /* 58 GB */, 44_023_414_784 /* 41 GB */, true),
    ];

    /// <summary>
    /// Every source sits under the Videos folder, and each destination is Path.Combine(folder,
    /// name), so the target folder is the only input. The first trailing number equals the item
    /// sizes summed without the flagged item: 8,482,979,840 − 671,088,640 = 7,811,891,200. The
    /// second equals the E:\ row's second byte count in Drives().
    /// </summary>
    public static MovePlan MovePlan(string folder)
    {
        // The problem and message arguments default to null, so items without a problem need only
        // a name and a size.
        MovePlanItem F(string name, long bytes, MovePlanProblem? problem = null, string? message = null)
            => new(@"C:\Users\Maya\Videos\" + name, Path.Combine(folder, name), bytes, problem, message);
        return new MovePlan(
        [
            F("Goa trip 2025.mp4", 3355443200),
            F("Diwali at home.mov", 1939865600),
            F("Drone: beach.mp4", 671088640, MovePlanProblem.InvalidName, "Rename it: this drive does not allow one of : * ? \" < > |, or a trailing dot or space."),
            F("Wedding highlights.mp4", 2516582400),
        ], 7811891200, 44023414784);
    }

    /// <summary>
    /// Rows are listed largest first, from 86 GB down to 1.4 GB, as the annotated byte counts show.
    /// </summary>
    public static IReadOnlyList<FolderRow> Folders() =>
    [
        new(@"C:\Users\Maya\Videos", "Videos", 92_341_796_864 /* 86 GB */),
        new(@"C:\Users\Maya\Pictures", "Pictures", 57_982_058_496 /* 54 GB */),
        new(@"C:\Users\Maya\AppData", "AppData", 33_285_996_544 /* 31 GB */),
        new(@"C:\Users\Maya\Downloads", "Downloads", 19_327_352_832 /* 18 GB */),
        new(@"C:\Users\Maya\OneDrive", "OneDrive", 12_884_901_888 /* 12 GB */),
        new(@"C:\Users\Maya\Documents", "Documents", 7_516_192_768 /* 7.0 GB */),
        new(@"C:\Users\Maya\Music", "Music", 4_294_967_296 /* 4.0 GB */),
        new(@"C:\Users\Maya\Desktop", "Desktop", 1_468_006_400 /* 1.4 GB */),
    ];

    /// <summary>Sample rows for a search query, so the page has something real to show.</summary>
    public static IReadOnlyList<FoundFile> SearchHits(SearchQuery q)
    {
        // Finds the query case-insensitively and marks only its first occurrence as one (start,
        // length) pair, or none when it is absent. For example, with query "tax" and text "Send
        // the tax copies…", it yields (9, 3).
        LineMatch L(int n, string text)
        {
            int at = text.IndexOf(q.Text, StringComparison.OrdinalIgnoreCase);
            return new(n, text, at < 0 ? [] : [(at, q.Text.Length)]);
        }
        // Captured once, so every age in this call is measured from the same instant.
        var now = DateTime.UtcNow;
        // Content hits carry one matched line each plus a trailing per-file number. Name hits
        // further down carry no lines and set that number to 0.
        if (q.LookInside)
        {
            // File contents are the point of looking inside: each file shows the line that holds the words.
            return
            [
                new(@"C:\Users\Maya\Documents\Taxes\2025 notes.txt", 4_200, FileKind.Document, now.AddDays(-40),
                    [L(12, "Send the " + q.Text + " copies to the accountant by Friday")], 3),
                new(@"C:\Users\Maya\Documents\Lease renewal.docx", 48_000, FileKind.Document, now.AddDays(-90),
                    [L(3, "Rent is due monthly; the " + q.Text + " goes to Maya")], 1),
                new(@"C:\Users\Maya\OneDrive\Shop\orders.csv", 812_000, FileKind.Document, now.AddDays(-2),
                    [L(2041, "10432,2026-10-29," + q.Text + ",paid,48.00")], 17),
                new(@"C:\Users\Maya\source\shop-web\src\billing.ts", 9_800, FileKind.Code, now.AddDays(-6),
                    [L(88, "export function " + q.Text + "Total(lines: Line[]) {")], 4),
            ];
        }
        // A name search: no lines to show, just the files and folders.
        return
        [
            new(@"C:\Users\Maya\Downloads\" + q.Text + "-2026-10.pdf", 182_000, FileKind.Document, now.AddDays(-3), [], 0),
            new(@"C:\Users\Maya\Documents\Taxes\" + q.Text + "s", 0, FileKind.Other, now.AddDays(-40), [], 0) { IsFolder = true },
            new(@"C:\Users\Maya\Documents\Taxes\" + q.Text + " 2025 summary.xlsx", 64_000, FileKind.Document, now.AddDays(-40), [], 0),
            new(@"C:\Users\Maya\Pictures\Receipts\" + q.Text + "_scan_0412.jpg", 2_400_000, FileKind.Image, now.AddDays(-120), [], 0),
            new(@"C:\Users\Maya\OneDrive\Shop\" + q.Text + " template.docx", 38_000, FileKind.Document, now.AddDays(-200), [], 0),
            new(@"D:\Archive\2023\" + q.Text + "s-2023.zip", 48_000_000, FileKind.Archive, now.AddDays(-700), [], 0),
        ];
    }

    /// <summary>A small folder tree for Search in: two levels over the user's files, the way
    /// the Explorer lets you pick a place to look in.</summary>
    public static string ExploreRoot => @"C:\Users\Maya\Documents";

    /// <summary>
    /// Yields lazily, so the tuples are rebuilt on each enumeration. The third value is a
    /// one-character glyph string that is passed through unchanged.
    /// </summary>
    public static IEnumerable<(string Name, string Path, string Glyph)> ExplorePlaces()
    {
        yield return ("Your folder", Home, "\uE77B");
        yield return ("Desktop", Home + @"\Desktop", "\uE8FC");
        yield return ("Documents", Home + @"\Documents", "\uE8A5");
        yield return ("Downloads", Home + @"\Downloads", "\uE896");
        yield return ("Pictures", Home + @"\Pictures", "\uEB9F");
        yield return ("Videos", Home + @"\Videos", "\uE714");
    }

    /// <summary>
    /// Any path ending in "Documents" gets five children. Every other path gets Projects and
    /// Archive, and those children again end in neither, so the tree can be expanded without limit.
    /// For example, ...\Documents gives ...\Documents\Taxes.
    /// </summary>
    public static IEnumerable<string> ExploreFolders(string path)
    {
        if (path.EndsWith("Documents"))
            return new[] { "Taxes", "Lease", "Shop", "Recipes", "School" }.Select(n => path + "\\" + n);
        return new[] { "Projects", "Archive" }.Select(n => path + "\\" + n);
    }

    /// <summary>What the Explorer page shows for a folder: its folders, then its files.</summary>
    public static List<Pages.ExploreItem> ExploreItems(string folder)
    {
        // A single timestamp keeps all ages in the list consistent.
        var now = DateTime.UtcNow;
        // Folder items leave Size and Kind at their defaults. File items take Kind from
        // FileSearch.KindOf on the name. For example, "Budget 2026.xlsx" gets 65,536 bytes and a
        // modified time five days before now.
        Pages.ExploreItem D(string n, int days) => new()
        { Path = folder + "\\" + n, Name = n, IsFolder = true, ModifiedUtc = now.AddDays(-days) };
        Pages.ExploreItem F(string n, long bytes, int days) => new()
        { Path = folder + "\\" + n, Name = n, Size = bytes, ModifiedUtc = now.AddDays(-days), Kind = FileSearch.KindOf(n) };
        return
        [
            D("Taxes", 40), D("Lease", 90), D("Shop", 2), D("Recipes", 300), D("School", 12),
            F("Budget 2026.xlsx", 64 * 1024, 5), F("Lease renewal.docx", 48 * 1024, 90),
            F("passport scan.pdf", 1200 * 1024, 410), F("Trip notes.txt", 5 * 1024, 20),
            F("garden plan.png", 2400 * 1024, 60), F("wedding speech.docx", 31 * 1024, 700),
            F("car insurance 2026.pdf", 410 * 1024, 30),
        ];
    }

    /// <summary>
    /// Items are appended group by group: temp files, installers, crash dumps, developer caches, an
    /// emulator, build output, another cache, the Docker finds, SDK parts, virtual disks, update
    /// downloads and the Recycle Bin. They are returned in the order they were added.
    /// </summary>
    public static IReadOnlyList<CleanupItem> Cleanup()
    {
        var now = DateTime.UtcNow;
        var items = new List<CleanupItem>();
        string temp = @"C:\Users\Maya\AppData\Local\Temp";
        // The fixed seed makes sizes, ages and temp names repeat across calls. The order of r.Next
        // calls matters, because adding one shifts every later value.
        var r = new Random(7);
        for (int n = 0; n < 412; n++)
        {
            // Indexes where n % 3 == 0 (0, 3, 6…) get tmpXXXX.tmp. Values 4096–65534 always format
            // as four hex digits. The rest get a braced GUID that is new on each call; "{{" and
            // "}}" are the literal braces.
            string name = n % 3 == 0 ? $"tmp{r.Next(4096, 65535):X4}.tmp" : $"{{{Guid.NewGuid()}}}";
            // Next excludes its upper bound, so sizes run from 40,000 to 8,999,999 bytes and ages
            // from 2 to 89 days.
            items.Add(new CleanupItem(temp + "\\" + name, name, (long)r.Next(40_000, 9_000_000),
                CleanupKind.Temp, CleanupRules.TempReason(now.AddDays(-r.Next(2, 90)), now)));
        }
        (string Name, int Mb, int Days)[] installers =
        [
            ("VSCodeUserSetup-x64.exe", 98, 64),
            ("ZoomInstaller.exe", 17, 120),
            ("python-3.12-amd64.exe", 26, 210),
            ("Steam Setup.exe", 3, 340),
        ];
        // Sizes are whole megabytes and ages are in days. For example, 17 * MB is 17,825,792
        // bytes, with an age of 120 days.
        foreach (var (name, mb, days) in installers)
            items.Add(new CleanupItem(@"C:\Users\Maya\Downloads\" + name, name, mb * MB, CleanupKind.OldInstaller,
                CleanupRules.InstallerReason(name, now.AddDays(-days), now)));
        // Six dumps, app0.dmp through app5.dmp, of 2 to 59 MB each.
        for (int n = 0; n < 6; n++)
        {
            string name = $"app{n}.dmp", path = Home + @"\AppData\Local\CrashDumps\" + name;
            items.Add(new CleanupItem(path, name, r.Next(2, 60) * MB, CleanupKind.ErrorReport,
                CleanupRules.ErrorReportReason(now.AddDays(-r.Next(8, 60)), now)));
        }
        // Takes only the first three DevCaches entries. The 52,428,800 passed on is exactly 50 *
        // MB.
        foreach (var (dir, label, hint) in CleanupRules.DevCaches.Take(3))
            items.Add(new CleanupItem(@"C:\Users\Maya\AppData\Local\" + dir, label, r.Next(300, 4000) * MB, CleanupKind.DevCache,
                CleanupRules.DevCacheReason(label, hint, 52_428_800, now.AddDays(-1), now)));
        // The emulator reason is built with a count of 1 and a last use 74 days ago.
        string avd = @"C:\Users\Maya\.android\avd\Pixel_7_API_33.avd";
        items.Add(new CleanupItem(avd, "Pixel 7 API 33", 7_759_462_400 /* 7.2 GB */, CleanupKind.AndroidEmulator,
            SmartChecks.EmulatorReason(1, now.AddDays(-74), now), true,
            Note: SmartChecks.EmulatorNote));

        // The developer-project checks add the build output, the package cache, Docker and the
        // Android build tools: real finds from a developer drive.
        (string Proj, string Dir, int Mb, int Days)[] builds =
        [
            ("shop-web", "node_modules", 612, 95),
            ("invoice-api", "bin", 148, 41),
            ("invoice-api", "obj", 96, 41),
        ];
        // node_modules gets "npm install" as its way back, while bin and obj get "the next build".
        // The label joins project and folder, for example shop-web\node_modules.
        foreach (var (proj, dir, mb, days) in builds)
            items.Add(new CleanupItem(Home + @"\source\" + proj + "\\" + dir, proj + "\\" + dir, mb * MB,
                CleanupKind.BuildOutput,
                SmartChecks.BuildOutputReason(dir, dir == "node_modules" ? "npm install" : "the next build",
                    mb * MB, now.AddDays(-days), now),
                Note: SmartChecks.BuildOutputNote(@"C:\Users\Maya\source\" + proj)));
        // Only the first MoreCaches entry is used. It is added with PickedByDefault set to false,
        // unlike most earlier items.
        var cache = SmartChecks.MoreCaches[0];
        items.Add(new CleanupItem(Home + @"\" + cache.RelativePath, cache.Name, 2_411_724_800L /* 2.25 GB */,
            CleanupKind.MoreCache, cache.Meaning, true, Note: cache.Note, PickedByDefault: false));

        // Docker: a virtual disk too big to shrink, and what is inside it.
        items.AddRange(SmartChecks.DockerItems(new(3_250_585_600L /* 3.03 GB */,
        [
            new SmartChecks.DockerVolume("shop_pgdata", 943_718_400 /* 900 MB */, now.AddDays(-160)),
            new SmartChecks.DockerVolume("redis-cache", 125_829_120 /* 120 MB */, now.AddDays(-41)),
        ],
        [
            new SmartChecks.DockerImage("sha256:3bdabc06debc", ["postgres:15"], 450_887_680 /* 430 MB */, now.AddDays(-300)),
            new SmartChecks.DockerImage("sha256:29d778ba078e", ["node:20-alpine"], 188_743_680 /* 180 MB */, now.AddDays(-95)),
        ]), now));

        // Android Studio: platform versions no APK is built against any more, a platform a tool
        // can no longer use, and the folder of old Android builds.
        string sdk = @"C:\Users\Maya\AppData\Local\Android\Sdk";
        // This SDK item keeps the default for PickedByDefault. The two older-version items below
        // set it to false.
        items.Add(new CleanupItem(sdk + @"\system-images\android-30\google_apis_playstore\x86",
            "System image android-30 google apis playstore x86", 4_299_161_600L /* 4 GB */,
            CleanupKind.AndroidSdk,
            "Android system image no emulator on this PC uses. Android Studio downloads it again when you make an emulator with it.",
            true, Note: AndroidSdkCheck.ImageNote));
        // OlderReason gets the installed version and a newer one, for example 30.0.3 against
        // 36.0.0.
        items.Add(new CleanupItem(sdk + @"\build-tools\30.0.3", "Build tools 30.0.3", 146_800_640L,
            CleanupKind.AndroidSdk, AndroidSdkCheck.OlderReason("Build tools", "30.0.3", "36.0.0"), true,
            Note: AndroidSdkCheck.OlderNote, PickedByDefault: false));
        // The same shape as the build-tools item, applied to a platform folder.
        items.Add(new CleanupItem(sdk + @"\platforms\android-33", "Platform android-33", 115_343_360L,
            CleanupKind.AndroidSdk, AndroidSdkCheck.OlderReason("Platform", "android-33", "android-36"), true,
            Note: AndroidSdkCheck.OlderNote, PickedByDefault: false));

        // Virtual disks: one too big to shrink, one that can be.
        (string Name, string Path, int Gb)[] vhds =
        [
            ("Docker Desktop data disk", @"C:\Users\Maya\AppData\Local\Docker\wsl\disk\docker_data.vhdx", 38),
            ("WSL Ubuntu disk", @"C:\Users\Maya\AppData\Local\wsl\{4c3d3607}\ext4.vhdx", 12),
        ];
        // Reason and Note come from the path alone. Sizes are gb * 1024 * MB: 38 gives
        // 40,802,189,312 bytes.
        foreach (var (name, path, gb) in vhds)
            items.Add(new CleanupItem(path, name, (long)gb * 1024 * MB, CleanupKind.VirtualDisk,
                VirtualDiskCheck.Reason(path), false, Note: VirtualDiskCheck.Note(path)));

        // Passes false for the flag that the SDK and emulator items set to true.
        items.Add(new CleanupItem(@"C:\Windows\SoftwareDistribution\Download", "Windows Update downloads",
            671_088_640 /* 640 MB */, CleanupKind.UpdateLeftover,
            "Windows Update downloads that are already installed. Removing them needs admin rights: use Settings > System > Storage > Temporary files.",
            false));
        items.Add(new CleanupItem("", "Recycle Bin", 1_992_294_400 /* 1.85 GB */, CleanupKind.RecycleBin,
            "Things you already deleted. Empty the Recycle Bin when you are sure you don't need them back.", false));
        // The List is returned as IReadOnlyList, so callers see it read-only.
        return items;
    }

    /// <summary>Three files to send, so the request preview has live bytes and sizes.</summary>
    public static IReadOnlyList<(string Name, long Size)> SendFiles() =>
    [
        ("Lisbon trip.zip", 1_300_234_240),
        ("Lease renewal.pdf", 412_000),
        ("IMG_3318.jpg", 4_800_000),
    ];

    public static IReadOnlyList<NearbyPeer> Nearby() =>
    [
        Peer("Maya's iPhone", "ios", "1"), Peer("Maya's MacBook Air", "macos", "2"), Peer("Priya's Pixel 8", "android", "3"),
    ];
    /// <summary>
    /// The ids "1" and "2" match the first two nearby peers, so those two appear as both paired and
    /// nearby.
    /// </summary>
    public static IReadOnlyList<PairedReceiver> Paired() =>
    [
        new PairedReceiver("1", "Maya's iPhone", "ios", "", ""),
        new PairedReceiver("2", "Maya's MacBook Air", "macos", "", ""),
    ];
    /// <summary>
    /// Only the first character of id is used: 20 + ('3' − '0') gives 23. A two-digit id such as
    /// "12" would therefore still give .21.
    /// </summary>
    static NearbyPeer Peer(string name, string os, string id)
        => new(name, "", "192.168.1." + (20 + id[0] - '0'), 52314,
            new Dictionary<string, string> { ["id"] = id, ["name"] = name, ["os"] = os, ["v"] = "1" });

    /// <summary>
    /// Every call returns a newly built list from Drives().
    /// </summary>
    public sealed class DriveSource : IDriveSource
    {
        public IReadOnlyList<DriveRow> GetDrives() => Drives();
    }

    // ---------------- Cloud ----------------

    public static Zenvador.Core.Archive.CloudAccount CloudAccount() => new(
        "tpsd_sample", "maya@example.com",
        new("https://s3.storage.example", "zenvador-archive", "TPSSAMPLE", "sample", "auto"));

    /// <summary>
    /// Built through OwnBucket.From from fixed provider, endpoint, region, bucket, key and secret
    /// strings.
    /// </summary>
    public static OwnBucket OwnBucket() => Zenvador.Core.Archive.OwnBucket.From(
        "r2", "https://0123456789abcdef.r2.cloudflarestorage.com", "auto", "maya-photos", "R2SAMPLEKEY", "sample");

    /// <summary>
    /// Each record ends with its own key under Zenvador/cloud, named after the record's id.
    /// </summary>
    public static List<CloudAccountRecord> CloudAccounts() =>
    [
        new("sample-r2", "Photos on R2", "cloudflare-r2", "https://0123456789abcdef.r2.cloudflarestorage.com",
            "auto", "maya-photos", Norvavan.Cloud.S3Addressing.Path, "Zenvador/cloud/sample-r2"),
        new("sample-b2", "Backups on B2", "backblaze-b2", "https://s3.us-west-004.backblazeb2.com",
            "us-west-004", "maya-backups", Norvavan.Cloud.S3Addressing.Virtual, "Zenvador/cloud/sample-b2"),
    ];

    /// <summary>A bucket with a few years of photos, the way the designs' Cloud page shows one.</summary>
    public static Norvavan.Cloud.ICloudStore CloudFiles()
    {
        // Collects (key, bytes) pairs before the store is filled in a single Reset.
        var seed = new List<(string Key, byte[] Bytes)>();
        // Five years of six photos each gives 30 keys. year % 100 keeps the last two digits, and
        // n:00 pads n, so n = 3 adds "03".
        foreach (int year in new[] { 2019, 2020, 2021, 2022, 2023 })
            for (int n = 0; n < 6; n++)
                Add($"Pictures/{year}/IMG_{year % 100}{n:00}.jpg", 3L * MB + n * 400_000);
        // Four videos, VID_100 to VID_103, at 420 MB plus 15 MB per step.
        for (int n = 0; n < 4; n++)
            Add($"Videos/Trip to Goa/VID_{100 + n}.mp4", 420L * MB + n * 15 * MB);
        Add("Documents/Passport scan.pdf", 1_830_000);
        Add("Documents/Lease 2024.pdf", 912_000);
        Add("Documents/Tax/2023 return.pdf", 2_210_000);
        Add("MAYA-PC/zenvador-index.json", 48_200);
        Add("Family reunion.heic", 5_400_000);
        Add("README.txt", 1200);
        // Reset(seed) loads all collected keys into a store named after the bucket.
        var store = new Norvavan.Cloud.MemoryCloudStore("maya-photos");
        store.Reset(seed);
        return store;
        // The byte arrays are capped at 64 by Math.Min. A key listed at 420 MB holds only 64 zero
        // bytes, so the listed sizes are never allocated.
        void Add(string key, long bytes) => seed.Add((key, new byte[Math.Min(bytes, 64)]));
    }

    // ---------------- Archive ----------------

    /// <summary>Sample files for the design's Archive page.</summary>
    public static List<ArchiveFile> ArchiveFiles()
    {
        var files = new List<ArchiveFile>();
        // Each file keeps its full path, top folder and relative path separately. The timestamp is
        // noon UTC on the 12th of the given month.
        void Add(string folder, string relative, long bytes, int year, int month)
            => files.Add(new ArchiveFile($"{Home}\\{folder}\\{relative}", folder, relative, bytes,
                new DateTime(year, month, 12, 12, 0, 0, DateTimeKind.Utc)));
        // 2023: photos and videos.
        for (int n = 0; n < 640; n++)
            Add("Pictures", $"Camera Roll\\2023\\IMG_{4100 + n}.jpg", 4L * MB + n * 9000, 2023, 1 + n % 12);
        // 1 + n % 12 cycles months 1 to 12, so VID_212 (n = 12) falls in month 1 again.
        for (int n = 0; n < 18; n++)
            Add("Videos", $"2023\\VID_{200 + n}.mp4", 410L * MB + n * 3 * MB, 2023, 1 + n % 12);
        // 2022: photos and videos; then older downloads and desktop folders.
        for (int n = 0; n < 1210; n++)
            Add("Pictures", $"Camera Roll\\2022\\IMG_{2100 + n}.jpg", 3L * MB + n * 7000, 2022, 1 + n % 12);
        for (int n = 0; n < 31; n++)
            Add("Videos", $"2022\\VID_{100 + n}.mp4", 520L * MB, 2022, 1 + n % 12);
        // Sizes grow by 900 bytes per file, from 260,000 up to 601,100 bytes for n = 379.
        for (int n = 0; n < 380; n++)
            Add("Downloads", $"WhatsApp Images\\IMG-2021-{n:0000}.jpg", 260_000 + n * 900, 2021, 1 + n % 12);
        // All 96 files share one month, so they group together. Across all loops the list holds
        // 2,375 files.
        for (int n = 0; n < 96; n++)
            Add("Desktop", $"Trip to Goa\\DSC_{n:0000}.jpg", 6L * MB, 2020, 12);
        return files;
    }

    /// <summary>Catalogue entries: what Search finds when things are in the cloud.</summary>
    public static List<IndexEntry> ArchiveIndex() => [.. Enumerable.Range(0, 420)
        .Select(i => new IndexEntry($"MAYA-PC/Pictures/2019/IMG_{i}.jpg", $"{Home}\\Pictures\\2019\\IMG_{i}.jpg",
            3L * MB, "", new DateTime(2019, 1 + i % 12, 3, 0, 0, 0, DateTimeKind.Utc), DateTime.UtcNow))
        , .. Enumerable.Range(0, 150).Select(i => new IndexEntry($"MAYA-PC/Pictures/2018/IMG_{i}.jpg",
            $"{Home}\\Pictures\\2018\\IMG_{i}.jpg", 2L * MB, "", new DateTime(2018, 1 + i % 12, 3, 0, 0, 0, DateTimeKind.Utc), DateTime.UtcNow))];
}
