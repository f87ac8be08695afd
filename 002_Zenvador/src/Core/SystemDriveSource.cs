namespace Zenvador.Core;

/// <summary>The ready fixed and removable drives Windows reports; removable ones count as external.</summary>
public sealed class SystemDriveSource : IDriveSource
{
    public IReadOnlyList<DriveRow> GetDrives()
    {
        var rows = new List<DriveRow>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                // "C:\" is named "C:", the form CleanupLocations and the daily check compare against.
                rows.Add(new DriveRow(d.Name.TrimEnd('\\'), d.VolumeLabel, d.TotalSize, d.AvailableFreeSpace,
                    d.DriveType == DriveType.Removable));
            }
            // A drive that goes away or denies access while being read is left out.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return rows;
    }
}
