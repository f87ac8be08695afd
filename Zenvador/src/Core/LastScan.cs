using System.Text.Json;

namespace Zenvador.Core;

/// <summary>The last walk's figures on disk, shared by the app, the daily check and the MCP.</summary>
public sealed record LastScan(DateTime MeasuredUtc, List<FolderRow>? Folders, List<CleanupItem>? Cleanup)
{
    /// <summary>The saved scan, or null when the file is missing or cannot be read.</summary>
    public static LastScan? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<LastScan>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Makes the folder and replaces the file whole, through a sibling and a move, so a reader
    /// never sees half a scan.</summary>
    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, path, overwrite: true);
    }
}
