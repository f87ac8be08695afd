using System.Diagnostics;
using System.Text.Json;
using Zenvador.Core.Mcp;

namespace Zenvador.Core;

/// <summary>The daily check's settings, its Windows task, what it may remove on its own, and its log.</summary>
public static class DailyCheck
{
    /// <summary>The name of the task in Task Scheduler.</summary>
    public const string TaskName = "Zenvador daily check";

    public static string SettingsPath => Path.Combine(McpSettings.DataDirectory, "daily-check.json");

    /// <summary>What the daily checks did, last first.</summary>
    public static string LogPath => Path.Combine(McpSettings.DataDirectory, "daily-check-log.json");

    /// <summary>The same file as the app's saved scan, so the app, the daily check and the MCP share one last scan.</summary>
    public static string LastScanPath => Path.Combine(McpSettings.DataDirectory, "last-scan.json");

    /// <summary>Off, at 09:00, warning below 5 GB, nothing removed without asking.</summary>
    public static DailyCheckSettings Defaults => new(false, "09:00", 5L * 1024 * 1024 * 1024, false);

    /// <summary>The stored settings, or the defaults when nothing readable is stored.</summary>
    public static DailyCheckSettings ReadSettings(string? path = null)
    {
        try
        {
            path ??= SettingsPath;
            return File.Exists(path) ? JsonSerializer.Deserialize<DailyCheckSettings>(File.ReadAllText(path)) ?? Defaults : Defaults;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Defaults;
        }
    }

    public static void WriteSettings(DailyCheckSettings settings, string? path = null) => Replace(path ?? SettingsPath, settings);

    /// <summary>Creates or replaces the daily task that runs <c>exe --daily-check</c> at time ("HH:mm"), or
    /// removes it. True when Windows accepted the change; turning off a task that isn't there is accepted.</summary>
    public static bool SetScheduled(bool enabled, string exe, string time)
    {
        if (!enabled)
        {
            // schtasks /Query exits 1 when there is no such task.
            var query = Schtasks("/Query", "/TN", TaskName);
            return query == 1 || (query == 0 && Schtasks("/Delete", "/F", "/TN", TaskName) == 0);
        }
        return Schtasks("/Create", "/F", "/SC", "DAILY", "/TN", TaskName, "/TR", $"\"{exe}\" --daily-check", "/ST", time) == 0;
    }

    /// <summary>What a run removes on its own (clear) and what it leaves for the user (studied). Only with
    /// automatic delete on, and only items that are picked by default, still chosen Delete, removable and
    /// on disk (Docker's need Docker, so they wait for the user) are cleared.</summary>
    public static (List<CleanupItem> Clear, List<CleanupItem> Studied) Plan(
        IEnumerable<CleanupItem> items, CleanupPreferences preferences, bool autoDeleteSafe)
    {
        var clear = new List<CleanupItem>();
        var studied = new List<CleanupItem>();
        foreach (var item in items)
        {
            var safe = autoDeleteSafe && item.CanRemove && item.PickedByDefault && item.Command is null
                       && preferences.Choice(item) == CleanupChoice.Delete;
            (safe ? clear : studied).Add(item);
        }
        return (clear, studied);
    }

    /// <summary>The recorded runs, newest first; empty when none could be read.</summary>
    public static IReadOnlyList<DailyCheckActivity> Activities(string? path = null)
    {
        try
        {
            path ??= LogPath;
            return File.Exists(path) ? JsonSerializer.Deserialize<List<DailyCheckActivity>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Prepends one run and keeps the newest 30, a month of days; a log that can't be written is not worth an error.</summary>
    public static void Record(DailyCheckActivity activity, string? path = null)
    {
        try
        {
            path ??= LogPath;
            Replace(path, Activities(path).Prepend(activity).Take(30).ToList());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Through a sibling and a move, so a reader gets the old file or the new one, never half.</summary>
    private static void Replace<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>schtasks' exit code, or -1 when it could not run (not Windows) or took over half a minute.</summary>
    private static int Schtasks(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return -1;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(30_000))
            {
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return -1;
            }
            Task.WaitAll(stdout, stderr);
            return p.ExitCode;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return -1;
        }
    }
}
