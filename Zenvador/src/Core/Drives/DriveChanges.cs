namespace Zenvador.Core.Drives;

/// <summary>
/// Compares drives by root, case-insensitively, never by list position.
/// </summary>
public static class DriveChanges
{
    /// <summary>One trailing backslash, one form: 'E:' and 'E:\' are the same drive.</summary>
    public static string Root(DriveRow d) => d.Name.TrimEnd('\\') + '\\';

    /// <summary>
    /// 'e:' and 'E:\' compare equal.
    /// </summary>
    public static bool Same(DriveRow a, DriveRow b) => Root(a).Equals(Root(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Identity is the drive, not the list position: a drive coming and going often leaves the
    /// same count and an empty tail, and a count-only test then never asks about the new external.</summary>
    public static IReadOnlyList<DriveRow> Arrived(IReadOnlyList<DriveRow> before, IReadOnlyList<DriveRow> after) =>
        after.Where(d => d.IsExternal && !before.Any(b => Same(b, d))).ToList();

    /// <summary>The same drives, not merely the same count: letters change under each other, and a fixed
    /// disk can trade a letter with a USB stick. Size is left out because it moves on a partial read.</summary>
    public static bool SameDrives(IReadOnlyList<DriveRow> a, IReadOnlyList<DriveRow> b) =>
        a.Count == b.Count && a.Zip(b).All(p => Same(p.First, p.Second) && p.First.Label == p.Second.Label && p.First.IsExternal == p.Second.IsExternal);

    /// <summary>True for a path under the drive's root, or for the root itself with or without its
    /// trailing backslash.</summary>
    public static bool IsOn(string path, DriveRow d) =>
        path.StartsWith(Root(d), StringComparison.OrdinalIgnoreCase) ||
        path.TrimEnd('\\').Equals(d.Name.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>A dated folder under the drive root, never the root itself.</summary>
    public static string MoveFolder(DriveRow d, DateTime local) => Path.Combine(Root(d), "Zenvador moved", local.ToString("yyyy-MM-dd"));
}
