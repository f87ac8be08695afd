/*
 * Scans for cleanup candidates, shows them in groups whose rows are ticked or given a choice, and
 * acts on those choices. Each scan pulls items from ScanCache, rebuilds the group rows, keeps open
 * sections by kind, and refreshes the byte summary on the action button. The action button either
 * hands MoveToCloud paths to the Cloud page, or moves ticked items to the Recycle Bin on one STA
 * thread and runs the Docker command for rows that carry one. Paths just recycled, and the time
 * the batch started, are kept for Undo. Every change ends by forgetting the cleanup cache and
 * scanning again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Zenvador.Core;

namespace Zenvador.Pages;

public sealed partial class CleanupPage : Page, IRescan, IDrivesChanged
{
    /// <summary>
    /// Shown only while the main window lists an external drive; see DrivesChanged.
    /// </summary>
    private readonly DropDownButton _toDrive = new() { Content = "Move to drive", Visibility = Visibility.Collapsed };
    private MainWindow? _main;
    /// <summary>
    /// Rebuilt on every scan, so open/closed state is carried across by group kind, not by object.
    /// </summary>
    private List<CleanupGroupRow> _groups = new();
    private readonly CleanupPreferences _preferences = new(null);
    /// <summary>
    /// Paths from the last Recycle Bin batch, including each item's Also paths; Undo restores these
    /// and then empties the list.
    /// </summary>
    private List<string> _lastRemoved = new();
    /// <summary>
    /// Set just before a batch starts and passed to Restore together with _lastRemoved.
    /// </summary>
    private DateTime _lastRemovedAt;
    private readonly Button _move;

    private IEnumerable<CleanupRow> AllRows => _groups.SelectMany(g => g.Rows);

    public CleanupPage()
    {
        // Starts disabled; UpdateSummary enables it only when the Delete total is above zero.
        _move = new Button { Style = (Style)Application.Current.Resources["ZenvadorTealButton"], IsEnabled = false };
        InitializeComponent();
        _move.Click += Move_Click;
        AutomationIds.Set(_move, "trash-button");
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // If the parameter is not a MainWindow, _main stays null and every call made through it is
        // skipped.
        _main = e.Parameter as MainWindow;

        var menu = new MenuFlyout();
        // TickedFiles and Rescan go in as callbacks, so the ticks are read when a drive is chosen,
        // not now.
        DriveMove.AddMenu(menu, _main, TickedFiles, Rescan);
        menu.Opening += (_, _) =>
        {
            // Lift the drives out of the submenu so they sit directly in the button's menu.
            var sub = menu.Items.OfType<MenuFlyoutSubItem>().FirstOrDefault();
            // After the first opening the submenu is gone, so later openings leave the flattened
            // items alone.
            if (sub == null) return;
            // Copied first, then both lists are cleared, so each drive item is detached from the
            // submenu before it is added to the top menu.
            var drives = sub.Items.ToList();
            menu.Items.Clear();
            sub.Items.Clear();
            foreach (var d in drives) { d.Tag = "move-to"; menu.Items.Add(d); }
        };
        _toDrive.Flyout = menu;
        // The action area holds both buttons side by side: drive menu first, then the Recycle Bin
        // button.
        if (_main != null) _main.SetAction(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _toDrive, _move } });
        DrivesChanged();
        await Scan();
    }
    /// Refresh: forget the cached scan, rescan, keep the open ones.

    public async void Rescan() { ScanCache.ForgetAll(); await Scan(); }

    /// <summary>
    /// Disables the action button and hides the empty message until the fresh groups and summary
    /// are in place.
    /// </summary>
    private async Task Scan()
    {
        _main?.SetScan(true);
        _move.IsEnabled = false;
        Empty.Visibility = Visibility.Collapsed;
        // A ready cache hands back at once, so "Looking" is only shown while a real scan runs.
        Looking.Visibility = ScanCache.CleanupReady ? Visibility.Collapsed : Visibility.Visible;
        var items = await ScanCache.Cleanup();
        // Read from the old groups before they are replaced; if "Other" was open, the rebuilt
        // Other group opens too.
        var open = _groups.Where(g => g.IsOpen).Select(g => g.Group.Kind).ToHashSet();
        _groups = CleanupGroup.Build(items).Select(g => new CleanupGroupRow(g, _preferences)).ToList();
        foreach (var g in _groups) g.IsOpen = open.Contains(g.Group.Kind);
        // For smoke tests, expand a section by kind ("Other")
        var args = Environment.GetCommandLineArgs();
        // "--expand Other" opens that kind; a missing value or a name that isn't a CleanupKind is
        // ignored.
        var ei = Array.IndexOf(args, "--expand");
        if (ei >= 0 && ei + 1 < args.Length
            && Enum.TryParse(args[ei + 1], out CleanupKind expand))
            foreach (var g in _groups.Where(g => g.Group.Kind == expand)) g.IsOpen = true;
        Items.ItemsSource = _groups;
        Looking.Visibility = Visibility.Collapsed;
        // The empty message shows only when the scan produced no groups at all.
        Empty.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _main?.SetScan(false);
        UpdateSummary();
    }

    /// <summary>
    /// A null _main makes the comparison false, so the button stays collapsed.
    /// </summary>
    public void DrivesChanged() =>
        _toDrive.Visibility = _main?.Drives.Any(d => d.IsExternal) == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Rows with a Command are left out because they are removed by a command, not moved as files.
    /// </summary>
    private IReadOnlyList<string> TickedFiles() =>
        AllRows.Where(r => r.Picked && r.Item.CanRemove && r.Item.Command is null)
               .Select(r => r.Item.Path).ToList();

    private void UpdateSummary()
    {
        // Sums rows whose choice is Delete and that can be removed, whether ticked or not; a 1 GB
        // and a 500 MB Delete row give a 1.5 GB total.
        var total = AllRows.Where(r => r.Choice == CleanupChoice.Delete && r.Item.CanRemove)
                           .Sum(r => r.Item.Bytes);
        SummaryBytes.Text = Bytes.Format(total);
        _move.Content = AllRows.Any(r => r.Choice == CleanupChoice.MoveToCloud)
            ? $"Apply choices · {Bytes.Format(total)}"
            : $"Move {Bytes.Format(total)} to Recycle Bin";
        // With no Delete bytes the button stays off, even if some rows are set to MoveToCloud.
        _move.IsEnabled = total > 0;
    }

    /// Ticking one row refreshes the group it belongs to.

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // The group is found by searching for the row; if none holds it, only the summary is
        // refreshed.
        if (sender is FrameworkElement { Tag: CleanupRow row })
            _groups.FirstOrDefault(g => g.Rows.Contains(row))?.Changed();
        UpdateSummary();
    }

    private void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Acts only when the box carries a row and its selected item is a string.
        if (sender is ComboBox { Tag: CleanupRow row } box && box.SelectedItem is string choice)
        {
            row.SetChoice(choice);
            _groups.FirstOrDefault(g => g.Rows.Contains(row))?.Changed();
            UpdateSummary();
        }
    }

    /// Select all / Select none inside a group.

    private void PickGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: CleanupGroupRow g }) return;
        // A group that is not fully picked (false or mixed) picks all; a fully picked one picks
        // none.
        g.PickAll(g.Picked != true);
        ((CheckBox)sender).IsChecked = g.Picked;
        UpdateSummary();
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CleanupGroupRow g }) g.IsOpen = !g.IsOpen;
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        // Any MoveToCloud row takes over the whole click: nothing is recycled or run, the paths go
        // to Cloud instead.
        var toCloud = AllRows.Where(r => r.Choice == CleanupChoice.MoveToCloud).Select(r => r.Item.Path).ToList();
        if (toCloud.Count > 0)
        {
            // Cloud takes these over: hand it the paths and open it.
            CloudPage.QueueDeveloperPaths(toCloud);
            _main?.Open(Section.Cloud);
            return;
        }
        var picked = AllRows.Where(r => r.Picked && r.Item.CanRemove).Select(r => r.Item).ToList();
        var total = picked.Sum(i => i.Bytes);
        // Docker rows are removed by their own command, not through the Recycle Bin.
        var byDocker = picked.Where(i => i.Command is not null).ToList();
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Move {Bytes.Format(total)} to the Recycle Bin?",
            Content = byDocker.Count > 0
                ? "You can put anything back from the Recycle Bin, or with Undo. Docker removes its own rows itself, and those can't be put back."
                : "You can put anything back from the Recycle Bin, or with Undo.",
            PrimaryButtonText = "Move to Recycle Bin",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // With TestHook.On the dialog is skipped and the batch runs straight away.
        if (!TestHook.On && await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        _move.IsEnabled = false;
        _move.Content = "Moving…";
        _lastRemovedAt = DateTime.UtcNow;
        // Taken here, on the UI thread; the work below runs elsewhere
        var owner = _main is null ? nint.Zero : WinRT.Interop.WindowNative.GetWindowHandle(_main);
        var toBin = picked.Except(byDocker).ToList();
        // Progress is built here on the UI thread, so reports run back on it; Done 0 shows as
        // "Moving 1 of N".
        IProgress<(int Done, string Now)> report = new Progress<(int Done, string Now)>(p =>
            ShowStatus($"Moving {p.Done + 1} of {picked.Count} to the Recycle Bin · {p.Now}", false, busy: true));
        List<CleanupItem> removed = new(), byDockerRemoved = new();
        string? trouble = null;
        try
        {
            // Off the UI thread: a thousand files must not freeze the window.
            // One STA thread for the whole batch, not one per file.
            // Each row is kept as it goes, so rows done before an exception still count.
            await RecycleBin.OnStaThread(() => toBin.Where((i, n) =>
            {
                report.Report((n, i.Name));
                var ok = RecycleBin.Recycle(i.Path, owner);
                // Also paths are recycled only after the main path succeeds, and their own results
                // are not checked.
                if (ok) foreach (var also in i.Also ?? []) RecycleBin.Recycle(also, owner);
                if (ok) removed.Add(i);
                return ok;
            }).ToList());
            await Task.Run(() => byDocker.Where((i, n) =>
            {
                // Counts on from the files: with 3 files and 2 Docker rows, Docker reports show 4
                // and 5 of 5.
                report.Report((toBin.Count + n, i.Name));
                var ok = SmartChecks.RunDocker(i.Command!);
                if (ok) byDockerRemoved.Add(i);
                return ok;
            }).ToList());
        }
        catch (Exception ex)
        // An exception on a worker thread stops the batch; the status still says what got removed.
        { trouble = ex.Message; }

        _lastRemoved = removed.SelectMany(i => new[] { i.Path }.Concat(i.Also ?? [])).ToList();
        // Counts both failed rows and rows never reached because an exception stopped the batch.
        var skipped = picked.Count - removed.Count - byDockerRemoved.Count;
        var lines = new List<string> { $"Moved {removed.Count} to the Recycle Bin · {Bytes.Format(removed.Sum(i => i.Bytes))}." };
        if (byDockerRemoved.Count > 0)
            lines.Add($"Docker removed {byDockerRemoved.Count} ({Bytes.Format(byDockerRemoved.Sum(i => i.Bytes))})" +
                      "; Docker's disk file keeps its size until you compact it (WSL and Docker disks).");
        if (skipped > 0) lines.Add($"{skipped} skipped: in use by an app, already gone, or Docker isn't running.");
        // The error goes first, ahead of the counts.
        if (trouble != null) lines.Insert(0, $"Cleanup stopped: {trouble}");
        ShowStatus(string.Join(" ", lines), undo: removed.Count > 0);
        // Forgotten first, so the scan below looks again instead of returning the old list.
        ScanCache.ForgetCleanup();
        await Scan();
    }

    /// The status area: text, a working indicator, and buttons.

    private void ShowStatus(string text, bool undo, bool busy = false)
    {
        StatusText.Text = text;
        UndoButton.Visibility = undo ? Visibility.Visible : Visibility.Collapsed;
        // While busy the ring replaces the icon and the close button is hidden.
        StatusIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        StatusRing.IsActive = busy;
        StatusRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CloseStatusButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Runs off the UI thread; both the paths and the batch start time go to Restore.
        var back = await Task.Run(() => RecycleBin.Restore(RecycleBin.UserBinFolders(), _lastRemoved, _lastRemovedAt));
        ShowStatus(back.Count == _lastRemoved.Count
            ? $"Put back {back.Count} of {_lastRemoved.Count}."
            : $"Put back {back.Count} of {_lastRemoved.Count}. The rest can be restored from the Recycle Bin.", undo: false);
        // Cleared so a second Undo has nothing left to restore.
        _lastRemoved = new();
        ScanCache.ForgetCleanup();
        await Scan();
    }

    private void CloseStatus_Click(object sender, RoutedEventArgs e) =>
        StatusBar.Visibility = Visibility.Collapsed;
}
