using System.IO;

namespace Zenvador.Core;

/// <summary>Finds what is safe to remove. Safety here means deleting an owned disk image or
/// disposable build cache must not cost anyone work. Folders move its own way, never through
/// this file.</summary>
public static class CleanupScanner
{
    // The same "never step into a linked folder" the rest of the program has.
    private static readonly EnumerationOptions Top = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    private static readonly EnumerationOptions Deep = new() { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };

    /// <summary>
    /// Every kind of item is gathered into one list in a fixed order: temp, installers, crash
    /// reports, tool caches, smart checks, Docker, virtual disks, update downloads, then the
    /// Recycle Bin.
    /// </summary>
    public static List<CleanupItem> Scan(CleanupLocations at, DateTime nowUtc, long recycleBinBytes = 0, CancellationToken ct = default,
        Func<string>? dockerDf = null)
    {
        var items = new List<CleanupItem>();

        // %TEMP% loses nothing that is left out. Anything open right now is in use, so
        // removing it fails and that is all that happens.
        foreach (var e in Entries(at.Temp!))
        {
            ct.ThrowIfCancellationRequested();
            var (size, lastUse) = SizeAndLastUse(e);
            var why = CleanupRules.TempReason(lastUse, nowUtc);
            if (why is not null)
                items.Add(new CleanupItem(e.FullName, e.Name, size, CleanupKind.Temp, why, true));
        }

        // Install files you already installed from. Only the ones that look like what they are.
        foreach (var f in Entries(at.Downloads!).OfType<FileInfo>())
        {
            var why = CleanupRules.InstallerReason(f.Name, f.LastWriteTimeUtc, nowUtc);
            if (why is not null)
                items.Add(new CleanupItem(f.FullName, f.Name, f.Length, CleanupKind.OldInstaller, why, true));
        }

        // The same, for the report files Windows keeps of crashes.
        foreach (var e in at.ErrorReportDirs.SelectMany(Entries))
        {
            ct.ThrowIfCancellationRequested();
            var (size, lastUse) = SizeAndLastUse(e);
            var why = CleanupRules.ErrorReportReason(lastUse, nowUtc);
            if (why is not null)
                items.Add(new CleanupItem(e.FullName, e.Name, size, CleanupKind.ErrorReport, why, true));
        }

        // Tool caches: rebuilt or fetched again when they are needed.
        foreach (var (folder, what, reason) in at.DevCacheDirs)
        {
            // A cache folder that isn't there is skipped before any walk, so a missing tool costs
            // nothing.
            if (!Directory.Exists(folder)) continue;
            ct.ThrowIfCancellationRequested();
            var (size, lastUse) = SizeAndLastUse(new DirectoryInfo(folder));
            var why = CleanupRules.DevCacheReason(what, reason, size, lastUse, nowUtc);
            if (why is not null)
                items.Add(new CleanupItem(folder, what, size, CleanupKind.DevCache, why, true));
        }

        // Project build output, emulators, Android SDK parts and other caches.
        items.AddRange(SmartScan(at, nowUtc, ct));

        // Asking Docker needs it running and takes its time, so the caller opts in: a null
        // thunk asks Docker nothing at all.
        var df = dockerDf?.Invoke();
        // Output that cannot be read still goes through ParseDockerUsage; only a null result skips
        // Docker entirely.
        if (df is not null) items.AddRange(SmartChecks.DockerItems(SmartChecks.ParseDockerUsage(df), nowUtc));

        // Big virtual disk files of known tools.
        items.AddRange(VirtualDiskItems(at));

        // Windows Update downloads: removing them needs admin rights, so the item points
        // to the same place Settings > Storage uses for this.
        if (Directory.Exists(at.UpdateDownloads!))
        {
            // The folder can exist and still be empty; a zero size adds no item.
            var size = StorageScan.FolderSize(at.UpdateDownloads!, ct);
            if (size > 0) items.Add(new(at.UpdateDownloads!, "Windows Update downloads", size, CleanupKind.UpdateLeftover,
                "Windows Update downloads that are already installed. Removing them needs admin rights: " +
                "use Settings > System > Storage > Temporary files.", false));
        }
        // The Recycle Bin has no path, so its item carries an empty one and is never marked safe;
        // the caller passes its size in, and zero or less adds nothing.
        if (recycleBinBytes > 0)
            items.Add(new("", "Recycle Bin", recycleBinBytes, CleanupKind.RecycleBin,
                "Things you already deleted. Empty the Recycle Bin when you are sure you don't need them back.", false));
        return items;
    }

    /// <summary>Project build folders, and stale emulators and system images.</summary>
    public static List<CleanupItem> SmartScan(CleanupLocations at, DateTime nowUtc, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        // Project folders are looked for down to a depth of 3 below each code root.
        foreach (var project in SmartChecks.ProjectDirs(at.CodeRoots ?? [], 3, ct))
            foreach (var (output, markers, name) in SmartChecks.BuildOutputs)
            {
                var dir = Path.Combine(project, output);
                // The same output folder can be reached through two roots, for example the profile
                // and a drive root; the case-blind path check keeps it to one item.
                if (!Directory.Exists(dir) || !SmartChecks.HasMarker(project, markers) ||
                    items.Any(i => i.Path.Equals(dir, StringComparison.OrdinalIgnoreCase))) continue;
                ct.ThrowIfCancellationRequested();
                var (size, lastUse) = SizeAndLastUse(new DirectoryInfo(dir));
                var why = SmartChecks.BuildOutputReason(output, name, size, lastUse, nowUtc);
                if (why is not null)
                    items.Add(new(dir, Path.GetFileName(project) + "\\" + output, size, CleanupKind.BuildOutput, why, true,
                        Note: SmartChecks.BuildOutputNote(project)));
            }

        // When this PC last ran an emulator: what the SDK items below are gated on.
        var lastEmulatorUse = DateTime.MinValue;
        foreach (var avdDir in at.AvdDirs)
        {
            // Only folders ending in .avd are emulators; a missing AVD home yields nothing rather
            // than throwing.
            foreach (var d in !Directory.Exists(avdDir) ? [] : new DirectoryInfo(avdDir).EnumerateDirectories("*.avd", Top))
            {
                var (size, lastUse) = SizeAndLastUse(d);
                // The newest use among all emulators is tracked, stale or not, because the SDK
                // checks below are gated on it.
                if (lastUse > lastEmulatorUse) lastEmulatorUse = lastUse;
                var why = SmartChecks.EmulatorReason(size, lastUse, nowUtc);
                if (why is null) continue;
                // The registered .ini lives beside .avd and still lists it missing if the
                // folder goes, so it goes along.
                var ini = Path.Combine(avdDir, Path.GetFileNameWithoutExtension(d.Name) + ".ini");
                // Shown with spaces for underscores.
                items.Add(new(d.FullName, Path.GetFileNameWithoutExtension(d.Name).Replace('_', ' '),
                    size, CleanupKind.AndroidEmulator, why, true,
                    Also: File.Exists(ini) ? [ini] : null, Note: SmartChecks.EmulatorNote));
            }
        }

        // Android SDK: system images and build tools / platforms older than the newest
        // edition in the folder are removable, checked against installed emulators (all, not
        // just stale ones: one you stopped using may have been the only thing on an API).
        var sdk = at.AndroidSdk;
        // Nothing in the SDK is offered while AndroidBusy reports true; a null check counts as not
        // busy.
        if (sdk is not null && Directory.Exists(sdk) && at.AndroidBusy?.Invoke() != true)
            items.AddRange(AndroidSdkItems(sdk, at.AvdDirs, lastEmulatorUse, nowUtc, ct));

        // Other big caches that have been quiet for a while, offered but not picked.
        foreach (var (folder, underProfile, what, reason, note) in SmartChecks.MoreCaches)
        {
            // A profile of "" means no profile is known, so caches under it are skipped instead of
            // being combined against the working directory.
            if (underProfile && at.Profile == "") continue;
            var path = Path.Combine(underProfile ? at.Profile! : at.LocalAppData!, folder);
            if (!Directory.Exists(path)) continue;
            var (size, lastUse) = SizeAndLastUse(new DirectoryInfo(path));
            // A cache is offered only from 50 MB up and once it has been quiet for DevCacheQuiet;
            // a 40 MB cache or one used yesterday stays off the list.
            if (size < CleanupRules.DevCacheMinBytes || nowUtc - lastUse < CleanupRules.DevCacheQuiet) continue;
            items.Add(new(path, what, size, CleanupKind.MoreCache, reason, true, Note: note, PickedByDefault: false));
        }
        return items;
    }

    /// <summary>sdkmanager and Studio agree on the layout: system-images/&lt;API&gt;/&lt;vendor&gt;/&lt;abi&gt;,
    /// build-tools/&lt;version&gt;, platforms/&lt;sdk&gt;. What no emulator uses comes back; whatever
    /// does stays whole.</summary>
    private static List<CleanupItem> AndroidSdkItems(string sdk, string[] avdDirs, DateTime lastEmulatorUse,
        DateTime nowUtc, CancellationToken ct)
    {
        var items = new List<CleanupItem>();

        void Older(string folder, string what, Func<IEnumerable<string>, IEnumerable<string>> older)
        {
            var names = Subdirs(Path.Combine(sdk, folder)).Select(Path.GetFileName).OfType<string>().ToList();
            // Keep is whatever the older function leaves, so the reason text can name the editions
            // that stay.
            var keep = names.Except(older(names)).ToList();
            foreach (var name in older(names))
            {
                var p = Path.Combine(sdk, folder, name);
                var size = SizeAndLastUse(new DirectoryInfo(p)).Size;
                // Parts under 1 MB are not worth listing, so they are left out.
                if (size >= 1024 * 1024)
                    items.Add(new(p, what + " " + name, size, CleanupKind.AndroidSdk, AndroidSdkCheck.OlderReason(what, name, string.Join(", ", keep)),
                        true, Note: AndroidSdkCheck.OlderNote, PickedByDefault: false));
            }
        }

        // No emulator run for the whole idle period and the SDK itself untouched as long:
        // the whole SDK is offered instead of its parts.
        if (nowUtc - lastEmulatorUse >= AndroidSdkCheck.IdleAge)
        {
            var (sdkSize, sdkUse) = SizeAndLastUse(new DirectoryInfo(sdk));
            // Returning early here offers the whole SDK on its own and none of its parts, so the
            // same bytes are never listed twice.
            if (nowUtc - sdkUse >= AndroidSdkCheck.IdleAge && sdkSize >= 1024 * 1024)
                return [new(sdk, "Android SDK", sdkSize, CleanupKind.AndroidSdk, AndroidSdkCheck.WholeSdkReason(CleanupRules.DaysOld(sdkUse, nowUtc)), true,
                    Note: AndroidSdkCheck.WholeSdkNote, PickedByDefault: false)];
        }

        var (inUse, avds) = AndroidSdkCheck.ImagesInUse(avdDirs);
        foreach (var api in Subdirs(Path.Combine(sdk, "system-images")))
            foreach (var vendor in Subdirs(api))
                foreach (var abi in Subdirs(vendor))
                {
                    ct.ThrowIfCancellationRequested();
                    // The path relative to the SDK is turned into a key and compared with what the
                    // emulators reference; a match keeps the image whole.
                    if (inUse.Contains(AndroidSdkCheck.ImageKey(Path.GetRelativePath(sdk, abi)))) continue;
                    var size = SizeAndLastUse(new DirectoryInfo(abi)).Size;
                    if (size >= 1024 * 1024)
                        items.Add(new(abi, $"System image {Path.GetFileName(api)} {Path.GetFileName(vendor).Replace('_', ' ')} {Path.GetFileName(abi)}",
                            size, CleanupKind.AndroidSdk,
                            avds > 0
                                ? "Android system image no emulator on this PC uses. Android Studio downloads it again when you make an emulator with it."
                                : "Android system image. Zenvador found no emulators on this PC, so it can't tell whether one uses it: not picked for you.",
                            true, Note: AndroidSdkCheck.ImageNote, PickedByDefault: avds > 0));
                }

        Older("build-tools", "Build tools", AndroidSdkCheck.OlderBuildTools);
        Older("platforms", "Platform", AndroidSdkCheck.OlderPlatforms);
        return items;
    }

    private static IEnumerable<string> Subdirs(string dir)
    {
        try
        {
            // A missing folder or one that cannot be read gives an empty list, so a partial SDK
            // layout just yields fewer items.
            return Directory.Exists(dir) ? Directory.GetDirectories(dir, "*", Top) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Virtual disk files of known tools, from a gigabyte up.</summary>
    private static IEnumerable<CleanupItem> VirtualDiskItems(CleanupLocations at)
    {
        foreach (var (where, path) in at.VirtualDisks ?? [])
        {
            long size;
            // A file that cannot be read is skipped instead of stopping the scan; a missing one
            // counts as zero and falls below the gigabyte limit.
            try { size = File.Exists(path) ? new FileInfo(path).Length : 0; } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
            if (size < VirtualDiskCheck.MinBytes) continue;
            // Never marked safe: a file on the list is no proof that it can go.
            yield return new(path, where, size, CleanupKind.VirtualDisk, VirtualDiskCheck.Reason(path), false,
                Note: VirtualDiskCheck.Note(path));
        }
    }

    private static List<FileSystemInfo> Entries(string dir)
    {
        try
        {
            // The list is built right away so that an error while enumerating is caught here and
            // not later in the caller's loop.
            return Directory.Exists(dir) ? [.. new DirectoryInfo(dir).EnumerateFileSystemInfos("*", Top)] : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Whichever is newer, write or creation time, counts: a file copied in keeps its old write
    /// time but gets a fresh creation time.
    /// </summary>
    private static DateTime LastUse(FileSystemInfo e) =>
        e.LastWriteTimeUtc > e.CreationTimeUtc ? e.LastWriteTimeUtc : e.CreationTimeUtc;

    /// <summary>Size, and the most recent change to anywhere inside.</summary>
    private static (long Size, DateTime LastUse) SizeAndLastUse(FileSystemInfo e)
    {
        // Files that CountsOnDisk rejects add no size, though their time still counts.
        if (e is FileInfo single) return (StorageScan.CountsOnDisk(single.Attributes) ? single.Length : 0, LastUse(single));
        long size = 0;
        var last = LastUse(e);
        try
        {
            // Reparse points are skipped while walking, so a linked folder is neither counted nor
            // dated.
            foreach (var f in new DirectoryInfo(e.FullName).EnumerateFileSystemInfos("*", Deep))
            {
                if (f is FileInfo fi && StorageScan.CountsOnDisk(fi.Attributes)) size += fi.Length;
                var t = LastUse(f);
                if (t > last) last = t;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // Keeps the partial numbers rather than giving nothing.
        return (size, last);
    }
}
