using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zenvador.Core;

/// <summary>
/// The ready fixed and removable drives Windows reports. External ones are removable or sit on a
/// removable bus: Windows reports USB hard disks and SSDs as fixed.
/// </summary>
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
                    d.DriveType == DriveType.Removable || OnRemovableBus(d.Name)));
            }
            // A drive that goes away or denies access while being read is left out.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return rows;
    }

    /// <summary>
    /// The bus Windows reads for the volume (IOCTL_STORAGE_QUERY_PROPERTY, StorageDeviceProperty) is
    /// USB, 1394, SD or MMC. False where it cannot be read, not on Windows included.
    /// </summary>
    private static bool OnRemovableBus(string root)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // No access asked: the query needs none, and so no administrator.
        using var volume = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, 3 /* share read, write */, 0, 3 /* open existing */, 0, 0);
        if (volume.IsInvalid) return false;
        // STORAGE_PROPERTY_QUERY { StorageDeviceProperty, PropertyStandardQuery }; the answer's
        // STORAGE_DEVICE_DESCRIPTOR holds BusType at byte 28.
        var query = new byte[12];
        var descriptor = new byte[1024];
        if (!DeviceIoControl(volume, 0x2D1400 /* IOCTL_STORAGE_QUERY_PROPERTY */, query, query.Length,
                descriptor, descriptor.Length, out var returned, 0) || returned < 32) return false;
        return BitConverter.ToInt32(descriptor, 28) is 4 /* 1394 */ or 7 /* USB */ or 12 /* SD */ or 13 /* MMC */;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
}
