namespace Zenvador.Core;

/// <summary>One slice of a drive's used space; a drive's slices sum to its used bytes.</summary>
public sealed record UsageSlice(string Name, long Bytes, string Color);

/// <summary>The shape of a drive's used space, for the overview bar and its legend.</summary>
public static class UsageSlices
{
    public const string Blue = "#0A84FF";
    public const string Indigo = "#5856D6";
    public const string Orange = "#FF9500";
    public const string Green = "#34C759";
    public const string Cyan = "#32ADE6";

    //Whatever the caches report comes out of "Windows & apps", so a bar never claims more than the drive holds.
    private static readonly (string Name, string Color, string[] Caches)[] Kinds =
        [
            ("Documents", Indigo, ["Documents", "Desktop", "OneDrive"]),
            ("Photos & Video", Orange, ["Pictures", "Videos"]),
            ("Downloads", Green, ["Downloads"]),
            ("App data", Cyan, ["AppData"]),
        ];

    /// <summary>
    /// Only the system drive is split into kinds; any other drive gets one "Used" slice, or none
    /// when it reports zero or less used.
    /// </summary>
    public static List<UsageSlice> For(DriveRow drive, bool isSystem, IEnumerable<FolderRow> profileFolders)
    {
        if (!isSystem)
        {
            if (drive.Used <= 0)
                return [];

            return [new UsageSlice("Used", drive.Used, Blue)];
        }

        // Folders with the same name in any case are summed into one entry; a cache name with no
        // folder counts as zero.
        var byName = profileFolders
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(f => f.Bytes), StringComparer.OrdinalIgnoreCase);

        var unclaimed = drive.Used; //never count the same bytes twice
        var slices = new List<UsageSlice>();
        foreach (var (name, color, caches) in Kinds)
        {
            // Each kind takes at most what is still unclaimed, so earlier kinds win: with 100 GB
            // used, Documents at 70 GB and Photos at 50 GB, Photos gets 30 GB and nothing is left
            // for Windows.
            var b = Math.Min(unclaimed, caches.Sum(f => byName.GetValueOrDefault(f)));
            if (b <= 0)
                continue;
            slices.Add(new UsageSlice(name, b, color));
            unclaimed -= b;
        }

        if (unclaimed <= 0)
            return slices;

        // The remainder is Windows & apps and goes first in the list; when the kinds use up every
        // byte it is left out.
        var windows = new UsageSlice("Windows & apps", unclaimed, Blue);
        var withWindows = new List<UsageSlice>(1 + slices.Count);
        withWindows.Add(windows);
        withWindows.AddRange(slices);
        return withWindows;
    }
}
