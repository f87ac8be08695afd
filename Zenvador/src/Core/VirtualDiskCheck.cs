/*
 * Lists the virtual disk files that WSL distributions and Docker Desktop keep for the current
 * user, and builds the text shown about each one. ForThisUser reads each distribution from the
 * current user's Lxss registry key. It then reads the first Docker settings file it can and passes
 * that text to DockerDataDisks to get Docker's disk paths. Both lists are merged and duplicate
 * paths dropped. Reason and Note turn a disk path into display text.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace Zenvador.Core;

/// <summary>Virtual disks (.vhdx) above MinBytes, with what each is.</summary>
public static class VirtualDiskCheck
{
    public const long MinBytes = 1024L * 1024 * 1024; //1 GB

    public static List<(string Name, string Path)> ForThisUser(string localAppData, string appData)
    {
        var found = new List<(string Name, string Path)>();
        try
        {
            // A missing key gives null, so the loop runs over an empty array and no WSL disks are
            // added.
            using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
            foreach (var sub in lxss?.GetSubKeyNames() ?? [])
            {
                using var d = lxss.OpenSubKey(sub);
                // Entries without a string BasePath are skipped. A missing VhdFileName falls back
                // to ext4.vhdx, and a missing DistributionName falls back to the subkey name.
                if (d?.GetValue("BasePath") is not string basePath)
                    continue;
                var fileName = d.GetValue("VhdFileName") as string ?? "ext4.vhdx";
                var distro = d.GetValue("DistributionName") as string ?? sub;
                found.Add((DistroName(distro), Path.Combine(CleanPath(basePath), fileName)));
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        string settingsJson = null;
        // settings-store.json is tried before settings.json, and only the first file that exists
        // and reads is used. If neither can be read, null goes on.
        foreach (var f in new[] { "settings-store.json", "settings.json" })
        {
            var p = Path.Combine(appData, "Docker", f);
            try { if (File.Exists(p)) { settingsJson = File.ReadAllText(p); break; } }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        found.AddRange(DockerDataDisks(settingsJson, localAppData));

        // Paths are compared case-insensitively after full-path normalisation, so a disk found
        // both in the registry and by the Docker lookup appears once, as its registry entry.
        return found.DistinctBy(d => Path.GetFullPath(d.Path).ToLowerInvariant()).ToList();
    }

    /// <summary>Registry paths may come in extended-length form; the prefix is dropped.</summary>
    public static string CleanPath(string p) => p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;

    /// <summary>
    /// For example, a distribution named "Ubuntu" becomes "WSL Ubuntu disk".
    /// </summary>
    public static string DistroName(string distro) => distro switch
    {
        "docker-desktop" => "Docker Desktop system disk",
        "docker-desktop-data" => "Docker Desktop data disk",
        _ => $"WSL {distro} disk",
    };

    /// <summary>Where Docker Desktop keeps its disks: one fixed location, or a custom one from the settings.</summary>
    public static IEnumerable<(string Name, string Path)> DockerDataDisks(string settingsJson, string localAppData)
    {
        string custom = null;
        if (settingsJson is not null)
        {
            try
            {
                using var settings = JsonDocument.Parse(settingsJson);
                // Malformed JSON or a non-string value leaves custom null, so the default folder
                // is used.
                if (settings.RootElement.ValueKind == JsonValueKind.Object &&
                    settings.RootElement.TryGetProperty("CustomWslDistroDir", out var c) &&
                    c.ValueKind == JsonValueKind.String)
                    custom = c.GetString();
            }
            catch (JsonException) { }
        }

        var root = string.IsNullOrWhiteSpace(custom)
            ? Path.Combine(localAppData, "Docker", "wsl")
            : CleanPath(custom);

        // Both candidates are yielded whether or not the files exist.
        yield return ("Docker Desktop data disk", Path.Combine(root, "disk", "docker_data.vhdx"));
        yield return ("Docker Desktop data disk", Path.Combine(root, "data", "ext4.vhdx"));
    }

    /// <summary>
    /// For a disk at D:\wsl\ext4.vhdx, the root "D:\" is trimmed to "D:".
    /// </summary>
    public static string Reason(string path) =>
        "Keeps its biggest size: space freed inside Linux or Docker stays taken on " +
        Path.GetPathRoot(path)?.TrimEnd('\\') + ". Compact it to give it back (admin, steps in the note).";

    public static CheckNote Note(string path) => new(
        "WSL and Docker Desktop keep all Linux files in this one disk file. It grows as files are added and never shrinks on its own, even after a Docker cleanup.",
        "Clean up inside first (Docker leftovers above, old files in Linux). Then quit Docker Desktop and run `wsl --shutdown`: compacting a disk in use fails.",
        "Open Terminal as administrator, run `diskpart`, then: select vdisk file=\"" + path + "\" · attach vdisk readonly · compact vdisk · detach vdisk · exit. Start Docker again afterwards.");
}
