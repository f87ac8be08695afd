/*
 * Shows how full the drive that the main window has open is, with an Eject button for external
 * drives and, for the Windows drive only, a card of the biggest folders in the user folder. Load
 * runs on navigation, on drive changes and on Rescan: it finds the drive by name, draws the disk
 * card at once, then redraws it as each folder's size arrives. The main window holds the drive
 * list, the open drive, the title, the action button and the busy state.
 */
using Zenvador.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;

namespace Zenvador.Pages;

public sealed partial class StoragePage : Page, IRescan, IDrivesChanged
{
    MainWindow? _main;
    public void DrivesChanged() => Load();

    Button EjectAction(DriveRow drive)
    {
        var button = new Button();
        var eject = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        eject.Children.Add(MainWindow.EjectGlyph());
        eject.Children.Add(new TextBlock { Text = "Eject" });
        button.Content = eject;
        button.Click += (_, _) => _main?.Eject(drive);
        return button;
    }
    public StoragePage() => InitializeComponent();
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // If the parameter is not a MainWindow, _main stays null, every call on it is skipped, and
        // the page lists the drives itself and takes the first one.
        _main = e.Parameter as MainWindow;
        Load();
    }

    public void Rescan()
    {
        // Forget every cached measurement, then measure again.
        ScanCache.ForgetAll();
        Load();
    }

    async void Load()
    {
        // Show the drive the window has open; the window shows it is busy
        // until the measuring is done.
        _main?.SetScan(true);
        var drives = _main?.Drives ?? StorageScan.Drives();
        // Drive names end in a backslash, so "C:\" is trimmed to "C:" and then compared, ignoring
        // case, with the window's drive.
        var drive = drives.FirstOrDefault(d => d.Name.TrimEnd('\\').Equals(_main?.Drive, StringComparison.OrdinalIgnoreCase));
        if (drive == null)
        {
            var was = _main?.Drive;
            if (was != null)
            {
                // The drive that was here is gone (ejected, or unplugged).
                _main!.SetAction(null);
                DiskHost.Content = FoldersHost.Content = null;
                Detail.Text = "Drive removed. " + was + " is no longer connected; plug it in again to see it here.";
                _main.SetScan(false);
                return;
            }
            // No drive has been opened yet, so take the first drive.
            drive = drives.FirstOrDefault();
        }
        // Reached when no drives are found at all; the busy state still has to be cleared.
        if (drive == null) { _main?.SetScan(false); return; }
        _main?.SetTitle(HomePage.DriveTitle(drive));
        _main?.SetAction(drive.IsExternal ? EjectAction(drive) : null);
        var system = drive.Name.TrimEnd('\\').Equals(HomePage.SystemDrive, StringComparison.OrdinalIgnoreCase);
        Detail.Text = system
            ? $"{Bytes.Format(drive.Used)} used. The biggest folders in your user folder are below; Cleanup finds what is safe to remove."
            : drive.IsExternal
                ? $"External drive · {Bytes.Format(drive.Used)} used of {Bytes.Format(drive.Total)}. Move files here from Explore, Search or Cleanup (right-click › Move to), and Eject before you unplug it."
                : $"{Bytes.Format(drive.Used)} used of {Bytes.Format(drive.Total)}. Zenvador measures folders in your user folder on the Windows drive.";
        IReadOnlyList<FolderRow> folders = [];
        // The card appears first (as totals) and fills in as the folders are measured.
        void Draw()
        {
            DiskHost.Content = Parts.DiskCard(HomePage.DriveTitle(drive), drive, UsageSlices.For(drive, system, folders));
            // Lists only folders that have bytes, at most twelve, in the size order set by the
            // progress callback.
            FoldersHost.Content = system
                ? Parts.FoldersCard(folders.Where(f => f.Bytes > 0).Take(12).ToList(), HomePage.SystemDrive)
                : null;
        }
        Draw();
        if (system)
        {
            var seen = new List<FolderRow>();
            folders = await ScanCache.Folders(new System.Progress<FolderRow>(f =>
            {
                // The list is sorted again after each folder arrives. For example, if a 3 GB
                // folder arrives and then a 5 GB one, the 5 GB folder is drawn first.
                seen.Add(f); folders = seen.OrderByDescending(r => r.Bytes).ToList(); Draw();
            }));
            // Draws the list returned by ScanCache, which replaces the one built from progress
            // reports.
            Draw();
        }
        _main?.SetScan(false);
    }
}
