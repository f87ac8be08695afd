using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Zenvador.Core;

namespace Zenvador.Pages;

/// <summary>Home. The system drive and one more, each lit for what is using it. Folders run below, clean-up is a card on the side.</summary>
public sealed partial class HomePage : Page, IRescan
{
    private MainWindow? _window;

    public HomePage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        Load();
    }

    public void Rescan()
    {
        // Cached results are dropped first, otherwise Load would show the previous scan again.
        ScanCache.ForgetAll();
        Load();
    }

    /// <summary>The drive Windows starts from, whatever it has been named.</summary>
    public static string SystemDrive =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";

    /// <summary>Its heading. The boot drive is "This PC", every other drive its label when it has one.</summary>
    public static string DriveTitle(DriveRow d)
    {
        var letter = d.Name.TrimEnd('\\');
        if (!letter.Equals(SystemDrive, StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(d.Label) ? $"Drive ({letter})" : $"{d.Label} ({letter})";
        return $"This PC ({letter})";
    }

    private async void Load()
    {
        _window?.SetScan(true);
        // Sorting on a bool puts the system drive first, since true orders above false; a PC with
        // three drives loses the third.
        var drives = (TestHook.Sample() ? SampleData.Drives() : StorageScan.Drives())
            .OrderByDescending(d => d.Name.TrimEnd('\\').Equals(SystemDrive, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();

        // Each drive carries a strip of its own as soon as it is drawn; folders and clean-up arrive when their walk finishes.
        IReadOnlyList<FolderRow> folders = [];
        void Render()
        {
            // Everything but the side card is removed, so repeated renders never stack drive
            // cards.
            foreach (var c in TopRow.Children.Where(c => c != SideColumn).ToList())
                TopRow.Children.Remove(c);
            for (var i = 0; i < drives.Count; i++)
            {
                var d = drives[i];
                var segs = UsageSlices.For(d, d.Name.TrimEnd('\\').Equals(SystemDrive, StringComparison.OrdinalIgnoreCase), folders);
                var card = Parts.DiskCard(DriveTitle(d), d, segs);
                Grid.SetColumn(card, i);
                TopRow.Children.Add(card);
            }
            // A single drive behind a two-column grid leaves half the page blank, so it takes the row.
            if (drives.Count == 1) Grid.SetColumnSpan((FrameworkElement)TopRow.Children.Last(), 2);
            // Folders still at zero bytes are hidden, and at most eight are shown.
            FoldersHost.Content = Parts.FoldersCard(folders.Where(f => f.Bytes > 0).Take(8).ToList(), SystemDrive);
        }

        Render();
        var seen = new List<FolderRow>();
        // Each folder measured is added, the list is re-sorted largest first and the page redrawn,
        // so rows appear while the walk runs.
        var progress = new Progress<FolderRow>(f => { seen.Add(f); folders = seen.OrderByDescending(r => r.Bytes).ToList(); Render(); });

        // The clean-up scan starts before the folder walk is awaited, so both run at once.
        var cleanup = ScanCache.Cleanup();
        folders = await ScanCache.Folders(progress);
        Render();
        // Awaited only after the folder walk finishes, so the clean-up card fills after the final
        // folder list.
        ShowCleanup(await cleanup);
        _window?.SetScan(false);
    }

    /// <summary>The side card: how much clean-up would free, and the line that fits under it.</summary>
    private void ShowCleanup(IReadOnlyList<CleanupItem> items)
    {
        // Only items that can be removed and are picked by default count, so the figure matches a
        // clean-up run without changes.
        var bytes = items.Where(i => i.CanRemove && i.PickedByDefault).Sum(i => i.Bytes);
        CleanupBytes.Text = Bytes.Format(bytes);
        CleanupWhat.Text = bytes > 0 ? "temporary files, old installers and caches" : "nothing safe to remove right now";
        CleanupButton.Content = bytes > 0 ? "Clean up" : "Review";
    }

    private void Cleanup_Click(object sender, RoutedEventArgs e) => _window?.Open(Section.Cleanup);
    private void Nearby_Click(object sender, RoutedEventArgs e) => _window?.Open(Section.Send);
}
