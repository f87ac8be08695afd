/*
 * Checks the cleanup finder from its thresholds up: a full scan over a throwaway home tree, the
 * per-rule age and size limits, Android SDK version picking, Docker size, date and usage parsing,
 * Docker disk paths, grouping by kind, and saved preferences. The scan test compares the full set
 * of kind:name pairs, so any item the scanner adds or drops fails it. The Docker and virtual-disk
 * checks run on fixed text, so no Docker install is needed.
 */
using Zenvador.Core;
using static Zenvador.Tests.CleanupTree;

namespace Zenvador.Tests;

public class CleanupTests
{
    /// <summary>
    /// Uses the path as the name too, with a fixed reason and 1 byte unless given.
    /// </summary>
    static CleanupItem Item(string path, CleanupKind kind, long bytes = 1) => new(path, path, bytes, kind, "why");

    [Fact]
    public void ScanFindsEachKindWithItsReasonAndSkipsWhatIsTooNewOrSmall()
    {
        using var t = new CleanupTree();
        var now = DateTime.UtcNow;
        // The expected results follow the rules tested below. old.tmp at 3 days passes the 48-hour
        // temp limit and the new one does not. Setup.EXE at 40 days passes the 30-day installer
        // limit, new.msi at 5 days does not, and the pdf is not an installer. The 8-day dump
        // passes the 7-day limit and the 1-day dump does not.
        t.File("Temp/old.tmp", 10, 3); t.File("Temp/new.tmp", 10); t.File("Temp/olddir/a", 10); t.Age("Temp/olddir", 5);
        t.File("Downloads/Setup.EXE", 100, 40); t.File("Downloads/new.msi", 100, 5); t.File("Downloads/old.pdf", 100, 40);
        t.File("Local/CrashDumps/app.dmp", 10, 8); t.File("Local/CrashDumps/fresh.dmp", 10, 1);
        // The 60 MB npm cache passes the 50 MB dev-cache minimum, and the 10 MB pip cache does
        // not. Only the node_modules inside a folder with package.json is offered.
        t.File("Local/npm-cache/x", 60 * MB); t.Age("Local/npm-cache", 3);
        t.File(Path.Combine("Local", @"pip\Cache", "x"), 10 * MB, 3);
        t.Text("code/web/package.json", "{}"); t.File("code/web/node_modules/m", 30 * MB); t.Age("code/web/node_modules", 40);
        t.File("code/loose/node_modules/m", 30 * MB); t.Age("code/loose/node_modules", 40);
        // The emulator's config names the android-33 x86_64 image, so only the android-30 image is
        // offered. Build tools 30.0.3 and platform 33 are offered because 36 is newer.
        t.Text(".android/avd/Pixel_7.avd/config.ini", @"image.sysdir.1=system-images\android-33\google_apis\x86_64\"); t.Age(".android/avd/Pixel_7.avd", 40);
        var ini = t.Text(".android/avd/Pixel_7.ini", "path=x", 40);
        foreach (var part in new[] { "system-images/android-33/google_apis/x86_64", "system-images/android-30/google_apis/x86",
                     "build-tools/30.0.3", "build-tools/36.0.0", "platforms/android-33", "platforms/android-36" })
            t.File("sdk/" + part + "/x", 2 * MB);
        t.File(Path.Combine(@".gradle\caches", "x"), 60 * MB); t.Age(@".gradle\caches", 10);
        t.File("disks/big.vhdx", 2048 * MB); t.File("disks/small.vhdx", 100 * MB);
        t.File("Windows/SoftwareDistribution/Download/kb.cab", 1000);
        var at = new CleanupLocations(t.P("Temp"), t.P("Downloads"), t.P("Local"), t.P("Windows"), t.Root, [t.P("code")], t.P("sdk"),
            AndroidBusy: () => false, VirtualDisks: [("WSL test disk", t.P("disks/big.vhdx")), ("WSL small disk", t.P("disks/small.vhdx"))]);

        // The 500 comes back as the Recycle Bin's bytes. The lambda supplies the Docker usage
        // text, whose unused 200MB build cache becomes the Docker item.
        var items = CleanupScanner.Scan(at, now, 500, default, () => """{"BuildCache":[{"InUse":"false","Size":"200MB"}]}""");

        Assert.Equal(new[]
        {
            "Temp:old.tmp", "Temp:olddir", "OldInstaller:Setup.EXE", "ErrorReport:app.dmp", "DevCache:npm cache",
            "BuildOutput:web\\node_modules", "AndroidEmulator:Pixel 7", "AndroidSdk:System image android-30 google apis x86",
            "AndroidSdk:Build tools 30.0.3", "AndroidSdk:Platform android-33", "MoreCache:Gradle caches", "Docker:Docker build cache",
            "VirtualDisk:WSL test disk", "UpdateLeftover:Windows Update downloads", "RecycleBin:Recycle Bin",
        }.Order(), items.Select(i => $"{i.Kind}:{i.Name}").Order());
        Assert.All(items, i => Assert.False(string.IsNullOrEmpty(i.Reason)));
        var byName = items.ToDictionary(i => i.Name);
        // The emulator item carries its sibling .ini as an extra path to remove with it.
        Assert.Equal([ini], byName["Pixel 7"].Also!);
        Assert.True(byName["System image android-30 google apis x86"].PickedByDefault);
        Assert.False(byName["Build tools 30.0.3"].PickedByDefault || byName["Gradle caches"].PickedByDefault);
        // These items are listed but not removable as plain paths.
        Assert.False(byName["WSL test disk"].CanRemove || byName["Recycle Bin"].CanRemove || byName["Windows Update downloads"].CanRemove);
        Assert.Equal(500, byName["Recycle Bin"].Bytes);

        // Half a year later with no emulator run, the whole SDK is offered instead of its parts; a busy SDK offers nothing.
        Assert.Equal(["Android SDK"], CleanupScanner.SmartScan(at, now.AddDays(400)).Where(i => i.Kind == CleanupKind.AndroidSdk).Select(i => i.Name));
        Assert.DoesNotContain(CleanupScanner.SmartScan(at with { AndroidBusy = () => true }, now), i => i.Kind == CleanupKind.AndroidSdk);
    }

    [Fact]
    public void RulesHoldTheirThresholds()
    {
        var now = DateTime.UtcNow;
        // Limits shown by the pairs: temp needs more than 48 hours, and installers need more than
        // 30 days and an installer extension in any case. Error reports need more than 7 days. Dev
        // caches need 50 MB and an age between 12 hours and 2 days. DaysOld drops the fraction
        // (3.5 gives 3) and turns a future time into 0.
        Assert.Null(CleanupRules.TempReason(now.AddHours(-47), now));
        Assert.NotNull(CleanupRules.TempReason(now.AddHours(-49), now));
        Assert.NotNull(CleanupRules.InstallerReason("tool.MSI", now.AddDays(-31), now));
        Assert.Null(CleanupRules.InstallerReason("tool.exe", now.AddDays(-29), now));
        Assert.Null(CleanupRules.InstallerReason("photos.zip", now.AddDays(-300), now));
        Assert.Null(CleanupRules.ErrorReportReason(now.AddDays(-6), now));
        Assert.NotNull(CleanupRules.ErrorReportReason(now.AddDays(-8), now));
        Assert.Null(CleanupRules.DevCacheReason("c", "r", 49 * MB, now.AddDays(-9), now));
        Assert.Null(CleanupRules.DevCacheReason("c", "r", 50 * MB, now.AddHours(-12), now));
        Assert.NotNull(CleanupRules.DevCacheReason("c", "r", 50 * MB, now.AddDays(-2), now));
        Assert.Equal((3, 0), (CleanupRules.DaysOld(now.AddDays(-3.5), now), CleanupRules.DaysOld(now.AddDays(1), now)));
    }

    [Fact]
    public void AndroidSdkKeepsOnlyTheNewestEditionAndMatchesImagesAnyWay()
    {
        // Versions compare as numbers, so 9.0.0 counts as older than 36.0.0. An rc counts as
        // older, while "tmp" and "android-Baklava" are ignored. A lone platform yields nothing.
        // ImageKey ignores slash direction, letter case and a trailing separator.
        Assert.Equal(["30.0.3", "35.0.0-rc1", "9.0.0"], AndroidSdkCheck.OlderBuildTools(["9.0.0", "36.0.0", "30.0.3", "35.0.0-rc1", "tmp"]).Order());
        Assert.Equal(["android-33", "android-9"], AndroidSdkCheck.OlderPlatforms(["android-9", "android-36", "android-33", "android-Baklava"]).Order());
        Assert.Empty(AndroidSdkCheck.OlderPlatforms(["android-36"]));
        Assert.Equal(AndroidSdkCheck.ImageKey("system-images/android-33/google_apis/x86_64"), AndroidSdkCheck.ImageKey(@"system-images\android-33\Google_APIs\x86_64\"));
    }

    [Theory]
    [InlineData("796.6MB", 796_600_000)]
    [InlineData("1.5GB", 1_500_000_000)]
    [InlineData("12kB", 12_000)]
    [InlineData("0B", 0)]
    [InlineData("2.1 GB (40%)", 0)]
    [InlineData("lots", 0)]
    public void ParseDockerSize(string text, long bytes) => Assert.Equal(bytes, SmartChecks.ParseDockerSize(text));

    [Fact]
    public void DockerUsageBecomesItemsRemovedByDockerItself()
    {
        var now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The -0700 offset moves 22:52:23 to 05:52:23 on the next day in UTC.
        Assert.Equal(new DateTime(2023, 9, 20, 5, 52, 23, DateTimeKind.Utc), SmartChecks.ParseDockerDate("2023-09-19 22:52:23 -0700 PDT"));
        Assert.Null(SmartChecks.ParseDockerDate(""));
        Assert.Null(SmartChecks.ParseDockerDate("last week"));
        Assert.Equal(0, SmartChecks.ParseDockerUsage("not json").BuildCacheBytes);

        var anon = new string('a', 64);
        var usage = SmartChecks.ParseDockerUsage($$"""
            {"BuildCache":[{"InUse":"false","Size":"150MB"},{"InUse":"true","Size":"2GB"}],
             "Volumes":[{"Name":"pgdata","Links":"0","Size":"900MB","CreatedAt":"2023-10-01 00:00:00 +0000 UTC"},
                        {"Name":"live","Links":"1","Size":"5GB"},{"Name":"tiny","Links":"0","Size":"1MB"},{"Name":"{{anon}}","Links":"0","Size":"20MB"}],
             "Images":[{"ID":"sha256:abc","Repository":"postgres","Tag":"15","Containers":"0","Size":"430MB","UniqueSize":"400MB"},
                       {"ID":"sha256:abc","Repository":"pg","Tag":"latest","Containers":"0","Size":"430MB"},
                       {"ID":"sha256:0123456789abcdef","Repository":"<none>","Tag":"<none>","Containers":"0","Size":"50MB"},
                       {"ID":"sha256:run","Repository":"redis","Tag":"7","Containers":"1","Size":"100MB"}]}
            """);
        // Only build cache with InUse "false" counts: 150MB and not the 2GB. Volumes with no links
        // are unused, so "live" is left out.
        Assert.Equal(150_000_000, usage.BuildCacheBytes);
        Assert.Equal(["pgdata", "tiny", anon], usage.UnusedVolumes.Select(v => v.Name));
        // The two tags sharing one image ID merge into a single entry, in input order.
        Assert.Equal(["postgres:15", "pg:latest"], usage.UnusedImages[0].Tags);

        var items = SmartChecks.DockerItems(usage, now);
        // The 1MB volume is not offered, and the running redis image is not either. A nameless
        // volume shows its first 12 characters, and an untagged image shows 12 ID characters after
        // "sha256:". The pgdata volume, made 2023-10-01, is 3 months old on 2024-01-01.
        Assert.Equal(["Docker build cache", "Volume pgdata", "Volume aaaaaaaaaaaa (no name)", "Image postgres:15, pg:latest", "Image 0123456789ab (no tag)"],
            items.Select(i => i.Name));
        Assert.All(items, i => Assert.Equal(i.Name == "Docker build cache", i.PickedByDefault));
        Assert.Contains("made 3 months ago", items[1].Reason);
        Assert.Equal(["volume", "rm", "pgdata"], items[1].Command!);
        Assert.Equal(["image", "rm", "postgres:15", "pg:latest"], items[3].Command!);
    }

    [Fact]
    public void VirtualDiskCheckFindsDockerDisksWhereTheSettingsSay()
    {
        var local = Path.Combine("L", "Local");
        // A null, blank or broken settings text falls back to the two default disks under
        // Local\Docker\wsl. A custom folder loses its \\?\ prefix and replaces that root.
        string[] Disks(string? json) => VirtualDiskCheck.DockerDataDisks(json!, local).Select(d => d.Path).ToArray();
        Assert.Equal([Path.Combine(local, "Docker", "wsl", "disk", "docker_data.vhdx"), Path.Combine(local, "Docker", "wsl", "data", "ext4.vhdx")], Disks(null));
        Assert.Equal(Disks(null), Disks("{\"CustomWslDistroDir\": \"  \"}"));
        Assert.Equal(Disks(null), Disks("{broken"));
        Assert.Equal(Path.Combine(@"D:\wsl", "disk", "docker_data.vhdx"), Disks("""{"CustomWslDistroDir": "\\\\?\\D:\\wsl"}""")[0]);
        Assert.Equal(@"C:\x\ext4.vhdx", VirtualDiskCheck.CleanPath(@"\\?\C:\x\ext4.vhdx"));
        Assert.Equal(@"C:\x", VirtualDiskCheck.CleanPath(@"C:\x"));
    }

    [Fact]
    public void GroupsAreOnePerKindLargestFirst()
    {
        // Items sort largest first within a group (c at 30 before a at 10), and the group adds
        // them up to 40. The Recycle Bin group, which cannot be removed, comes last although its 7
        // bytes exceed the installer group's 5.
        var groups = CleanupGroup.Build([Item("a", CleanupKind.Temp, 10), Item("b", CleanupKind.OldInstaller, 5), Item("c", CleanupKind.Temp, 30),
            Item("", CleanupKind.RecycleBin, 7) with { CanRemove = false }]);
        Assert.Equal([CleanupKind.Temp, CleanupKind.OldInstaller, CleanupKind.RecycleBin], groups.Select(g => g.Kind));
        Assert.Equal(["c", "a"], groups[0].Items.Select(i => i.Path));
        Assert.Equal((40L, true), (groups[0].Bytes, groups[0].CanRemove));
        Assert.False(groups[2].CanRemove);
        Assert.All(groups, g => Assert.False(string.IsNullOrEmpty(g.Label)));
    }

    [Fact]
    public void PreferencesDefaultFromTheItemAndSurviveANewInstance()
    {
        using var t = new CleanupTree();
        var path = t.P("prefs/cleanup.json");
        var build = Item("/p/bin", CleanupKind.BuildOutput);
        var cache = Item("/u/.gradle", CleanupKind.MoreCache) with { PickedByDefault = false };
        // Two instances share one file. The later instance sees both p's choices and other's
        // profiles, so saving from one instance does not drop what the other wrote.
        var p = new CleanupPreferences(path);
        var other = new CleanupPreferences(path);
        // An unsaved choice follows PickedByDefault: false gives Keep. MoveToCloud is offered for
        // build output but not for temp files or Docker command items.
        Assert.Equal((CleanupChoice.Delete, CleanupChoice.Keep), (p.Choice(build), p.Choice(cache)));
        Assert.Empty(p.Profiles);
        Assert.Equal([CleanupChoice.Delete, CleanupChoice.MoveToCloud, CleanupChoice.Keep], CleanupPreferences.Choices(build));
        Assert.Equal([CleanupChoice.Delete, CleanupChoice.Keep], CleanupPreferences.Choices(Item("/t/x", CleanupKind.Temp)));
        Assert.Equal([CleanupChoice.Delete, CleanupChoice.Keep], CleanupPreferences.Choices(Item("docker:image:x", CleanupKind.Docker) with { Command = ["image", "rm", "x"] }));

        p.SetChoice(build, CleanupChoice.Keep);
        p.SetChoice(cache, CleanupChoice.MoveToCloud);
        other.SetProfiles([MachineProfile.Developer, MachineProfile.Creative]);
        var again = new CleanupPreferences(path);
        Assert.Equal((CleanupChoice.Keep, CleanupChoice.MoveToCloud), (again.Choice(build), again.Choice(cache)));
        Assert.Equal([MachineProfile.Developer, MachineProfile.Creative], again.Profiles);
    }
}
