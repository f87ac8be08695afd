/*
 * Adds a "Move to" submenu of external drives to a context menu, and moves the selected files to a
 * timed folder on the chosen drive. AddMenu rebuilds the submenu each time the menu opens, using
 * Targets to pick drives and calling Run when one is clicked. Run builds a plan with
 * MoveToDrive.Plan, shows a confirmation dialog that lists problem files, then moves the files on
 * a background task with progress and cancellation. When the move ends, Run posts a note through
 * window.DriveNote, with an Undo action if originals were recycled. The dialog's button handlers
 * share cts and receipt: a non-null cts means a move has started, and a receipt still null after
 * that is reported as stopped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Zenvador.Core;
using Zenvador.Core.Drives;

namespace Zenvador.Pages;

/// <summary>
/// Move the selected files to a drive, from the right-click menus. Unplugging the drive stops
/// the move and leaves the rest where they were.
/// </summary>
public static class DriveMove
{
    public static void AddMenu(MenuFlyout menu, MainWindow window, Func<IReadOnlyList<string>> files, Action done)
    {
        // Checked when the menu opens, because this one stays up between opens.
        menu.Opening += (_, _) =>
        {
            // Removes the separator and submenu tagged "move-to" from the previous open so they
            // don't pile up; ToList takes a copy first, because removing from Items while
            // enumerating it would fail.
            foreach (var item in menu.Items.Where(i => (i as FrameworkElement)?.Tag as string == "move-to").ToList())
                menu.Items.Remove(item);
            if (window == null)
                return;

            // The selection is read fresh on each open, so the drive list and the click handlers
            // below match what is selected now.
            var picked = files();
            var drives = Targets(window, picked);
            if (drives.Count == 0)
                return;

            var sub = new MenuFlyoutSubItem { Text = "Move to", Tag = "move-to" };
            sub.Icon = new FontIcon { Glyph = "\uE8DE" };
            // With no files picked, Targets returns every external drive, so the submenu still
            // shows, but disabled.
            sub.IsEnabled = picked.Count > 0;
            foreach (var drive in drives)
            {
                var item = new MenuFlyoutItem { Text = HomePage.DriveTitle(drive) };
                item.Click += async (_, _) =>
                {
                    // done runs only when Run returns true, meaning a move was started, whether it
                    // finished or was stopped.
                    if (await Run(window, drive, picked))
                        done();
                };
                sub.Items.Add(item);
            }
            menu.Items.Add(new MenuFlyoutSeparator { Tag = "move-to" });
            menu.Items.Add(sub);
        };
    }

    /// <summary>
    /// Each external drive, minus one that already has one of the files on it, so a file is
    /// never sent to the drive it's on.
    /// </summary>
    public static IReadOnlyList<DriveRow> Targets(MainWindow window, IReadOnlyList<string> files)
    {
        // A drive is dropped if any single file is on it. For example, with one file on external
        // E: and one on C:, E: is left out. An empty file list keeps all external drives.
        return window.Drives
            .Where(d => d.IsExternal && !files.Any(f => DriveChanges.IsOn(f, d)))
            .ToList();
    }

    /// <summary>Asks first: you can see what goes where before it moves.</summary>
    public static async Task<bool> Run(MainWindow window, DriveRow drive, IReadOnlyList<string> paths)
    {
        var title = HomePage.DriveTitle(drive);
        var root = DriveChanges.Root(drive);
        // The destination folder is derived from the drive and the current time; its last path
        // segment is the folder name shown in the dialog.
        var moving = DriveChanges.MoveFolder(drive, DateTime.Now);
        // The preview's own sample moves nothing.
        var sample = TestHook.Sample();
        // Paths that aren't existing files are dropped and counted as skipped, and the messages
        // below call them folders. For example, 3 paths with 1 folder gives exists = 2 and skipped
        // = 1.
        var exists = sample ? paths.ToList() : paths.Where(File.Exists).ToList();
        var skipped = paths.Count - exists.Count;
        // Plan receives the drive's free space and file system name, and it marks each item it
        // can't move with a Problem.
        var plan = sample ? SampleData.MovePlan(moving) : MoveToDrive.Plan(exists, moving, drive.Free, FileSystem(root));

        // An empty plan ends with a plain notice. Returning false means the caller's done callback
        // isn't run.
        if (plan.Items.Count == 0)
        {
            await new ContentDialog
            {
                XamlRoot = window.Content.XamlRoot,
                RequestedTheme = Theme(window),
                Title = "Nothing to move to " + title,
                Content = skipped > 0
                    ? "Only files move to a drive; folders stay where they are."
                    : "Pick one or more files first.",
                CloseButtonText = "OK",
            }.ShowAsync();
            return false;
        }

        var ok = plan.Items.Where(i => i.Problem == null).ToList();
        var problems = plan.Items.Where(i => i.Problem != null).ToList();

        var panel = new StackPanel { Spacing = 10, Width = 460 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{ok.Count} file{(ok.Count == 1 ? "" : "s")} · "
                + $"{Bytes.Format(ok.Sum(i => i.Bytes))} to {title} › Zenvador moved › "
                + $"{Path.GetFileName(moving)}. "
                + "Each copy is checked, then the original goes to the Recycle Bin (Undo puts it back).",
            TextWrapping = TextWrapping.Wrap,
        });
        if (skipped > 0)
            panel.Children.Add(Note($"{skipped} folder{(skipped == 1 ? "" : "s")} stay where they are: only files move to a drive."));

        if (problems.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = problems.Count == 1 ? "1 file can't go as it is:" : $"{problems.Count} files can't go as they are:",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            var which = new StackPanel { Spacing = 6 };
            // Only the first six problems get their own rows; 9 problems show six rows plus "and 3
            // more".
            foreach (var p in problems.Take(6))
            {
                var row = new StackPanel();
                row.Children.Add(new TextBlock { Text = Path.GetFileName(p.Source), TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(Note(p.Message ?? ""));
                which.Children.Add(row);
            }
            if (problems.Count > 6)
                which.Children.Add(Note($"and {problems.Count - 6} more"));
            panel.Children.Add(new ScrollViewer { Content = which, MaxHeight = 180 });
        }

        var bar = new ProgressBar { Maximum = 1, Visibility = Visibility.Collapsed };
        var status = new TextBlock
        {
            FontSize = 12, Opacity = 0.62, TextTrimming = TextTrimming.CharacterEllipsis, Visibility = Visibility.Collapsed,
        };
        panel.Children.Add(bar);
        panel.Children.Add(status);

        // An empty PrimaryButtonText hides the button, so when any file lacks space or nothing is
        // movable, only Cancel is offered.
        var notEnoughSpace = problems.Any(p => p.Problem == MovePlanProblem.NotEnoughSpace);
        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            RequestedTheme = Theme(window),
            Title = "Move to " + title + "?",
            Content = panel,
            PrimaryButtonText = notEnoughSpace || ok.Count == 0 ? ""
                : problems.Count > 0 ? $"Skip {problems.Count}, move {ok.Count}" : $"Move {ok.Count}",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // The sample run with --moving shows a fixed mid-move state, with the primary button
        // disabled.
        if (sample && Environment.GetCommandLineArgs().Contains("--moving"))
        {
            bar.Visibility = status.Visibility = Visibility.Visible;
            bar.Value = 0.42;
            status.Text = "2 of 3 · Diwali at home.mov · 3.1 GB of 7.3 GB";
            dialog.IsPrimaryButtonEnabled = false;
        }

        MoveReceipt receipt = null;
        CancellationTokenSource cts = null;
        // This same instance does the move and later the Undo, so Undo works on the mover that
        // produced the receipt.
        var mover = new MoveToDrive(null, null, null);
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling the click keeps the dialog open while the move runs; the dialog closes
            // through Hide once the move ends. A set cts blocks a second start, and the sample
            // never moves anything.
            args.Cancel = true;
            if (cts != null || sample)
                return;
            cts = new CancellationTokenSource();
            dialog.IsPrimaryButtonEnabled = false;
            bar.Visibility = status.Visibility = Visibility.Visible;
            // Only the items without problems are run, which is what "Skip N, move M" means. Free
            // space is carried over from the original plan.
            var run = new MovePlan(ok, ok.Sum(i => i.Bytes), plan.FreeBytes);
            var progress = new Progress<MoveProgress>(p =>
            {
                // Progress<T> is created here on the UI thread, so these updates run there.
                // Example: 3.1 GB copied of 7.3 GB sets the bar to about 0.42; a zero total shows
                // a full bar.
                bar.Value = p.TotalBytes > 0 ? (double)p.TotalBytesCopied / p.TotalBytes : 1;
                status.Text =
                    $"{p.FileNumber} of {p.FileCount} · {Path.GetFileName(p.Source)} · "
                    + $"{Bytes.Format(p.TotalBytesCopied)} of {Bytes.Format(p.TotalBytes)}";
            });
            // The drive is flagged as copying for the length of the move, and the finally clears
            // the flag even if MoveAsync throws.
            window.Copying(root, true);
            // A cancelled move leaves receipt null, which the code after the dialog reports as
            // stopped.
            try { receipt = await Task.Run(() => mover.MoveAsync(run, root, progress, cts.Token)); }
            catch (OperationCanceledException) { }
            finally { window.Copying(root, false); }
            dialog.Hide();
        };
        dialog.CloseButtonClick += (_, args) =>
        {
            // Before a move starts, Cancel closes the dialog normally. During a move, it keeps the
            // dialog open and only signals the token; the primary handler hides the dialog when
            // the task returns.
            if (cts == null)
                return;
            args.Cancel = true;
            cts.Cancel();
            status.Text = "Stopping… the unfinished copy is removed, the original stays.";
        };

        await dialog.ShowAsync();
        // A null cts means the dialog closed without a move.
        if (cts == null)
            return false;
        if (receipt == null)
        {
            window.DriveNote("Move to " + title + " stopped. Files already moved stay moved; the rest are where they were.", null);
            return true;
        }

        // Undo is offered only when the receipt lists recycled originals to restore.
        window.DriveNote(Outcome(receipt, title), receipt.OriginalPaths.Count > 0 ? () => Undo(window, mover, receipt) : null);
        return true;
    }

    private static string Outcome(MoveReceipt receipt, string title)
    {
        // Moved files set the count and size; each other status adds its own sentence. For
        // example, 3 Moved, 1 RecycleFailed and 1 Failed gives "Moved 3 files · … 1 copied but the
        // original stayed … 1 failed and stayed where they were."
        var moved = receipt.Results.Where(r => r.Status == MoveFileStatus.Moved).ToList();
        var text = $"Moved {moved.Count} file{(moved.Count == 1 ? "" : "s")} · {Bytes.Format(moved.Sum(r => r.Item.Bytes))} to {title}.";
        if (receipt.Results.Any(r => r.Status == MoveFileStatus.DriveRemoved))
            text += " The drive was removed: the unfinished copy was discarded, the rest stay where they were.";
        var kept = receipt.Results.Count(r => r.Status == MoveFileStatus.RecycleFailed);
        if (kept > 0)
            text += $" {kept} copied but the original stayed (Recycle Bin refused).";
        var failed = receipt.Results.Count(r => r.Status == MoveFileStatus.Failed);
        if (failed > 0)
            text += $" {failed} failed and stayed where they were.";
        return text;
    }

    private static async void Undo(MainWindow window, MoveToDrive mover, MoveReceipt receipt)
    {
        // Undo runs off the UI thread. A restored count equal to the receipt's count gives the
        // full message, and anything less points to the Recycle Bin.
        var restored = await Task.Run(() => mover.Undo(receipt));
        window.DriveNote(restored.Count == receipt.OriginalPaths.Count
            ? $"Put back {restored.Count} original{(restored.Count == 1 ? "" : "s")}. The copies on the drive stay."
            : $"Put back {restored.Count} of {receipt.OriginalPaths.Count}. The rest can be restored from the Recycle Bin.", null);
    }

    /// <summary>
    /// Dialogs take the theme the window's content actually shows, so they match a light or dark
    /// window.
    /// </summary>
    private static ElementTheme Theme(MainWindow window) =>
        window.Content is FrameworkElement root ? root.ActualTheme : ElementTheme.Default;

    /// <summary>Never a crash path: an unreadable drive gives an empty file system name.</summary>
    private static string FileSystem(string root)
    {
        try { return new DriveInfo(root).DriveFormat; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return ""; }
    }

    /// <summary>
    /// Secondary lines in the dialog are small, dimmed and wrapped.
    /// </summary>
    private static TextBlock Note(string text) =>
        new() { Text = text, Opacity = 0.62, FontSize = 12, TextWrapping = TextWrapping.Wrap };
}
