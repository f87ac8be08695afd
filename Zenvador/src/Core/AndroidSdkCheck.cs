using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Zenvador.Core;

/// <summary>Which parts of the Android SDK no emulator or build on this PC still needs.</summary>
public static class AndroidSdkCheck
{
    /// <summary>No emulator started and nothing in the SDK changed for this long: the whole SDK is offered.</summary>
    public static readonly TimeSpan IdleAge = TimeSpan.FromDays(180);

    /// <summary>Where Android Studio puts the SDK unless told otherwise.</summary>
    public static string SdkDir(string localAppData) => Path.Combine(localAppData, "Android", "Sdk");

    /// <summary>Where the emulators live: ANDROID_AVD_HOME when set, else .android\avd in the profile.
    /// With no SDK known there is nothing to run them, and the list is empty.</summary>
    public static string[] AvdDirs(string profile, string? sdk)
    {
        if (sdk is null) return [];
        var home = Environment.GetEnvironmentVariable("ANDROID_AVD_HOME");
        return string.IsNullOrEmpty(home) ? [Path.Combine(profile, ".android", "avd")] : [home];
    }

    /// <summary>Android Studio, an emulator or adb is running, so the SDK is in use right now.</summary>
    public static bool Busy()
    {
        foreach (var name in new[] { "studio64", "studio", "emulator", "qemu-system-x86_64", "qemu-system-aarch64", "adb" })
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }

    public static string WholeSdkReason(int days) =>
        $"No emulator started and nothing in the Android SDK changed for {days} days. Android Studio downloads it again when you need it.";

    public static readonly CheckNote WholeSdkNote = new(
        "Android Studio has not used this SDK for half a year or more: no emulator ran and no part of it was updated.",
        "Will you build Android apps on this PC again? Android Studio asks to download the SDK when it starts without one.",
        "Move to Recycle Bin if you no longer make Android apps here.");

    /// <summary>The system images the emulators' config.ini name (as <see cref="ImageKey"/>s), and how many
    /// emulators were found.</summary>
    public static (HashSet<string> Keys, int Emulators) ImagesInUse(IEnumerable<string> avdDirs)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var count = 0;
        foreach (var dir in avdDirs.Where(Directory.Exists))
        {
            string[] avds;
            try { avds = Directory.GetDirectories(dir, "*.avd"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var avd in avds)
            {
                count++;
                try
                {
                    var ini = Path.Combine(avd, "config.ini");
                    if (!File.Exists(ini)) continue;
                    // image.sysdir.1=system-images\android-33\google_apis\x86_64\
                    foreach (var line in File.ReadLines(ini))
                    {
                        var kv = line.Split('=', 2);
                        if (kv.Length == 2 && kv[0].Trim().StartsWith("image.sysdir.", StringComparison.Ordinal))
                            keys.Add(ImageKey(kv[1].Trim()));
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return (keys, count);
    }

    /// <summary>One form for an image path relative to the SDK, whichever slashes and case it was written with.</summary>
    public static string ImageKey(string relativePath) => relativePath.Replace('\\', '/').Trim('/').ToLowerInvariant();

    public static readonly CheckNote ImageNote = new(
        "None of the emulators on this PC starts from this system image.",
        "Will you make a new emulator with this Android version soon? It is a big download.",
        "Move to Recycle Bin. Android Studio's Device Manager downloads it again when an emulator needs it.");

    /// <summary>Every build-tools version but the newest.</summary>
    public static IEnumerable<string> OlderBuildTools(IEnumerable<string> names) => AllButNewest(names, Edition);

    /// <summary>Every android-NN platform but the newest; previews with a code name stay.</summary>
    public static IEnumerable<string> OlderPlatforms(IEnumerable<string> names) =>
        AllButNewest(names, n => n.StartsWith("android-", StringComparison.OrdinalIgnoreCase) ? Edition(n[8..]) : null);

    public static string OlderReason(string what, string name, string keep) =>
        $"{what} {name} is older than {keep}, which stays. A project that still asks for it gets it again from Android Studio.";

    public static readonly CheckNote OlderNote = new(
        "A newer edition of the same part sits beside it in the SDK.",
        "Does an older project still build against exactly this version? Its next build downloads it again.",
        "Keep it if you maintain old apps; otherwise move it to the Recycle Bin.");

    private static List<string> AllButNewest(IEnumerable<string> names, Func<string, Version?> edition)
    {
        // Names with no readable version are never offered.
        var known = names.Select(n => (Name: n, Edition: edition(n))).Where(x => x.Edition is not null).ToList();
        if (known.Count == 0) return [];
        var newest = known.Max(x => x.Edition)!;
        return known.Where(x => x.Edition! < newest).Select(x => x.Name).ToList();
    }

    /// <summary>"30.0.3", "35.0.0-rc1" or "33" as a version; null when it does not start with one.</summary>
    private static Version? Edition(string text)
    {
        var m = Regex.Match(text, @"^\d+(\.\d+){0,3}");
        return m.Success && Version.TryParse(m.Value.Contains('.') ? m.Value : m.Value + ".0", out var v) ? v : null;
    }
}
