namespace Zenvador.Core;

/// <summary>When a temp file, an installer, a crash report or a tool cache may go, and why. Each reason is
/// null when the item does not qualify; the thresholds are the ones the cleanup page's groups promise.</summary>
public static class CleanupRules
{
    /// <summary>Temp entries untouched for this long are left over.</summary>
    public static readonly TimeSpan TempAge = TimeSpan.FromDays(2);

    /// <summary>Installers in Downloads older than this were most likely installed already.</summary>
    public static readonly TimeSpan InstallerAge = TimeSpan.FromDays(30);

    /// <summary>Crash reports older than a week have been sent or are no longer looked at.</summary>
    public static readonly TimeSpan ErrorReportAge = TimeSpan.FromDays(7);

    /// <summary>A cache touched more recently than this is in use by a build right now.</summary>
    public static readonly TimeSpan DevCacheQuiet = TimeSpan.FromDays(1);

    /// <summary>Tool caches below this size are not worth a row.</summary>
    public const long DevCacheMinBytes = 50L * 1024 * 1024;

    /// <summary>Tool caches under local app data: folder, what it is called, why it is safe.</summary>
    public static readonly (string Folder, string What, string Reason)[] DevCaches =
    [
        ("npm-cache", "npm cache", "Packages npm downloaded. npm downloads them again when a project needs them."),
        (@"NuGet\v3-cache", "NuGet cache", "Package lists and downloads NuGet keeps. The next restore fetches them again."),
        (@"pip\Cache", "pip cache", "Packages pip downloaded. pip downloads them again when you install."),
        (@"Yarn\Cache", "Yarn cache", "Packages Yarn downloaded. Yarn downloads them again when a project needs them."),
        ("go-build", "Go build cache", "Compiled packages Go keeps. The next go build makes them again."),
    ];

    /// <summary>Whole days from then to now, never below zero.</summary>
    public static int DaysOld(DateTime then, DateTime now) => Math.Max(0, (int)(now - then).TotalDays);

    public static string? TempReason(DateTime lastUse, DateTime now) =>
        now - lastUse < TempAge ? null : $"Left behind by an app and not used for {Days(DaysOld(lastUse, now))}.";

    /// <summary>Only .exe and .msi files count as installers.</summary>
    public static string? InstallerReason(string name, DateTime lastWrite, DateTime now) =>
        !(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        || now - lastWrite < InstallerAge
            ? null
            : $"Installer downloaded {Days(DaysOld(lastWrite, now))} ago. The app is most likely installed already; download it again if you need it.";

    public static string? ErrorReportReason(DateTime lastUse, DateTime now) =>
        now - lastUse < ErrorReportAge ? null : $"Crash report from {Days(DaysOld(lastUse, now))} ago. Windows does not need it any more.";

    public static string? DevCacheReason(string what, string reason, long bytes, DateTime lastUse, DateTime now) =>
        bytes < DevCacheMinBytes || now - lastUse < DevCacheQuiet ? null : $"{reason} Nothing in the {what} changed for {Days(DaysOld(lastUse, now))}.";

    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";
}
