using Zenvador.Core.Drives;

namespace Zenvador.Core.Mcp;

/// <summary>Everything an MCP tool needs, handed to it by the runtime.</summary>
public sealed class McpContext
{
    public string Profile { get; init; }

    public string LastScanPath { get; init; }

    public string Version { get; init; }

    /// <summary>The drives tools see. Tools ask it instead of calling <see cref="StorageScan"/> directly; with ZENVADOR_MCP_TEST_DRIVE set, that folder is added as one more drive.</summary>
    public Func<IReadOnlyList<DriveRow>> Drives { get; init; } =
        EnvironmentDrive is { } drive ? () => [.. StorageScan.Drives(), TestDrive(drive)] : StorageScan.Drives;

    /// <summary>A drive's file system: NTFS, exFAT, FAT32.</summary>
    public Func<string, string> FileSystem { get; init; } = DriveFileSystem;

    /// <summary>
    /// By default each call makes a new MoveToDrive with all three arguments null.
    /// </summary>
    public Func<MoveToDrive> Mover { get; init; } = () => new MoveToDrive(null, null, null);

    /// <summary>The test folder named by <c>ZENVADOR_MCP_TEST_ROOT</c>, or null when it is not set.</summary>
    public string TestRoot { get; init; } = EnvironmentRoot;

    /// <summary>Whether cleanup may act, from <see cref="McpSettings.AllowCleanup"/>. Read per tool call, so a change needs no restart.</summary>
    public Func<bool> CleanupAllowed { get; init; } = () => McpSettings.AllowCleanup;

    public string ActionLogPath { get; init; }

    /// <summary>The file system of the drive at <paramref name="root"/>, or empty when it cannot be read.</summary>
    private static string DriveFileSystem(string root)
    {
        try
        {
            // A missing or malformed root gives an empty string, so callers must treat empty as
            // unknown.
            return new DriveInfo(root).DriveFormat;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "";
        }
    }

    private static string EnvironmentRoot => Environment.GetEnvironmentVariable("ZENVADOR_MCP_TEST_ROOT");
    private static string EnvironmentDrive => Environment.GetEnvironmentVariable("ZENVADOR_MCP_TEST_DRIVE");

    /// <summary>One external drive row for the <c>Zenvador Test Drive</c> folder; the space figures are those of the volume it sits on.</summary>
    private static DriveRow TestDrive(string folder)
    {
        // The trailing backslash is trimmed so the row's name matches the form of a folder path;
        // DriveInfo here throws if the folder's volume cannot be read, and that is not caught.
        var root = Path.GetFullPath(folder).TrimEnd('\\');
        var v = new DriveInfo(root);
        return new DriveRow(root, "Zenvador Test Drive", v.TotalSize, v.AvailableFreeSpace, IsExternal: true);
    }
}
