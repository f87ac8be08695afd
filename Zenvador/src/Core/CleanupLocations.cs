using System.IO;

namespace Zenvador.Core;

/// <summary>What is safe to mess with on this computer. Every path is a parameter so a
/// test points it at a folder instead of C:\Windows.</summary>
public sealed record CleanupLocations(
    string? Temp,
    string? Downloads,
    string? LocalAppData,
    string? WindowsDir,
    string? Profile = "",
    string[]? CodeRoots = null,
    string? AndroidSdk = null,
    string[]? AvdHomes = null,
    Func<bool>? AndroidBusy = null,

    (string Where, string Path)[]? VirtualDisks = null)
{
    /// <summary>Looking at this user's PC. CodeRoots is where the developer checks look
    /// for projects by their markers, so no machine needs a list.</summary>
    public static CleanupLocations ForThisUser()
    {
        // UserProfile and LocalApplicationData are read once here and everything below is combined
        // from them.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Only names like "C:" count as drive letters, and the backslash makes each one a root to
        // combine with; anything longer is left out.
        var letters = StorageScan.Drives().Where(d => d.Name.Length == 2).Select(d => d.Name + "\\");
        var roots = new List<string>();
        // Project folders are looked for under the profile and at the root of every lettered
        // drive, plus the usual GitHub and Desktop places, so a project kept in any of them is
        // seen.
        roots.AddRange(SmartChecks.CodeRootNames.Select(n => Path.Combine(profile, n)));
        roots.Add(Path.Combine(profile, "Documents", "GitHub"));
        roots.Add(Path.Combine(profile, "Desktop"));
        roots.AddRange(letters.SelectMany(d => SmartChecks.CodeRootNames.Select(n => Path.Combine(d, n))));
        // The SDK folder is passed both on its own and into AvdDirs, so emulators and system
        // images are looked for against the same SDK.
        return new CleanupLocations(
            System.IO.Path.GetTempPath(), System.IO.Path.Combine(profile, "Downloads"),
            local, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            profile, roots.ToArray(), AndroidSdkCheck.SdkDir(local),
            AndroidSdkCheck.AvdDirs(profile, AndroidSdkCheck.SdkDir(local)), AndroidSdkCheck.Busy,
            VirtualDiskCheck.ForThisUser(local, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).ToArray());
    }

    /// <summary>Where Android Studio keeps its emulators.
    /// Location absent or unknown: none, and the Android checks stay quiet.</summary>
    public string[] AvdDirs =>
        AvdHomes ?? (Profile != "" ? [Path.Combine(Profile!, ".android", "avd")] : Array.Empty<string>());

    /// <summary>Where Windows keeps the report files on its own. A user's crash report,
    /// or the one the system keeps for itself and later ships to Microsoft.</summary>
    public string[] ErrorReportDirs =>
    [
        Path.Combine(LocalAppData!, "Microsoft", "Windows", "WER", "ReportArchive"),
        Path.Combine(LocalAppData!, "Microsoft", "Windows", "WER", "ReportQueue"),
        Path.Combine(LocalAppData!, "CrashDumps")
    ];

    /// <summary>Tool caches under local app data. Rebuilt, reinstalled, fetched again: no
    /// work is lost. Folder, what it is called, why it is safe.</summary>
    public IEnumerable<(string Folder, string What, string Reason)> DevCacheDirs =>
        CleanupRules.DevCaches.Select(c => (Path.Combine(LocalAppData!, c.Folder), c.What, c.Reason));

    /// <summary>Windows Update downloads sit in a folder it does not clean up and a user
    /// has no clean way to empty without taking the Windows Update service apart.</summary>
    public string? UpdateDownloads => System.IO.Path.Combine(WindowsDir!, "SoftwareDistribution", "Download");
}
