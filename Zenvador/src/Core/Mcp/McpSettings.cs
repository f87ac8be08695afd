using System.Text.Json;

namespace Zenvador.Core.Mcp;

/// <summary>The MCP's on/off switch, shared with the app, and its log of what it cleaned.
///
/// The switch is a plain `key=value` line in the app's data folder.</summary>
public static class McpSettings
{
    /// <summary>
    /// Per-user local data, shared by the app and the MCP, so a switch flipped in one is seen by
    /// the other on its next read.
    /// </summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvador");

    public static string SettingsPath => Path.Combine(DataDirectory, "settings.txt");

    /// <summary>What the MCP did, last first.</summary>
    public static string LogPath => Path.Combine(DataDirectory, "mcp-log.json");

    /// <summary>Whether the MCP may clean at all (`mcp_cleanup`, default on).</summary>
    public static bool AllowCleanup
    {
        // Only the exact text "false" turns cleanup off; a missing file, missing key, unreadable
        // file or any other value leaves it on.
        get => Read("mcp_cleanup") != "false";
        set => Write("mcp_cleanup", value ? "true" : "false");
    }

    /// <summary>The recorded actions - an empty list rather than an error when the file is missing (no MCP run yet)
    /// or unreadable (mid-write); the next run writes it fresh.</summary>
    public static IReadOnlyList<McpAction> Actions(string? path = null)
    {
        try
        {
            path ??= LogPath;
            // A file holding the JSON literal null deserializes to null and becomes an empty list
            // too.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<McpAction>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Prepend one action and keep the newest 20 - a log that can't be written is not worth an error.</summary>
    public static void Record(string tool, long freed, string? path = null)
    {
        try
        {
            path ??= LogPath;
            // Newest first and capped at 20: with 20 already logged, the oldest is dropped as the
            // new one goes in front.
            List<McpAction> all = [.. Actions(path).Prepend(new McpAction(DateTime.UtcNow, tool, freed)).Take(20)];
            // The log path may name a folder that doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Through a sibling and a move - a reader racing this gets the old log or the new one, never half a file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static string? Read(string key)
    {
        try
        {
            // Split at the first '=' only, so a value may itself contain '='; the first matching
            // line wins.
            return File.Exists(SettingsPath)
                ? File.ReadAllLines(SettingsPath).Select(x => x.Split('=', 2)).FirstOrDefault(x => x.Length == 2 && x[0] == key)?[1]
                : null;
        }
        catch (IOException) { return null; }
    }

    private static void Write(string key, string value)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Drops every earlier line for this key before appending, so the key appears once and
            // other keys keep their lines.
            List<string> lines = File.Exists(SettingsPath)
                ? File.ReadAllLines(SettingsPath).Where(x => !x.StartsWith(key + "=", StringComparison.Ordinal)).ToList()
                : [];
            lines.Add($"{key}={value}");
            // Written in place, unlike the log, so a concurrent reader can see a partial file and
            // fall back to the default.
            File.WriteAllLines(SettingsPath, lines);
        }
        catch (IOException) { }
    }
}
