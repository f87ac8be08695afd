namespace Zenvador.Core;

/// <summary>All items of one kind, as the cleanup page lists them: largest first, with their total.</summary>
public sealed record CleanupGroup(CleanupKind Kind, string Label, IReadOnlyList<CleanupItem> Items, long Bytes, bool CanRemove)
{
    /// <summary>One group per kind, in the order the scan found the kinds.</summary>
    public static List<CleanupGroup> Build(IEnumerable<CleanupItem> items) =>
        items.GroupBy(i => i.Kind)
            .Select(g => new CleanupGroup(g.Key, LabelOf(g.Key), g.OrderByDescending(i => i.Bytes).ToList(),
                g.Sum(i => i.Bytes), g.Any(i => i.CanRemove)))
            .ToList();

    private static string LabelOf(CleanupKind kind) => kind switch
    {
        CleanupKind.Temp => "Temporary files",
        CleanupKind.OldInstaller => "Old installers",
        CleanupKind.ErrorReport => "Crash reports",
        CleanupKind.DevCache => "Developer package caches",
        CleanupKind.BuildOutput => "Build output",
        CleanupKind.AndroidEmulator => "Android emulators",
        CleanupKind.MoreCache => "More caches",
        CleanupKind.Docker => "Docker",
        CleanupKind.UpdateLeftover => "Windows Update downloads",
        CleanupKind.RecycleBin => "Recycle Bin",
        CleanupKind.AndroidSdk => "Android SDK",
        CleanupKind.VirtualDisk => "Virtual disks",
        _ => kind.ToString(),
    };
}
