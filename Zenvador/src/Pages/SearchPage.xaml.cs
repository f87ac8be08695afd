using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using Zenvador.Core;
using WinColor = Windows.UI.Color;
using Zenvador.Core.Drives;

namespace Zenvador.Pages;

public sealed partial class SearchPage : Page, IDrivesChanged
{
    /// <summary>Most hits the page will hold. A common word can match thousands of files,
    /// so past this point we stop instead of drowning.</summary>
    public const int MaxResults = 1000;

    private MainWindow? _window;
    private CancellationTokenSource? _run;
    private bool _ready; // the pickers fire before the search bar has anything to say
    private readonly ObservableCollection<SearchHit> _hits = [];

    public SearchPage()
    {
        InitializeComponent();
        Results.ItemsSource = _hits;
        KindBox.Items.Add(new ComboBoxItem { Content = "Any", Tag = "" });
        foreach (var kind in Enum.GetValues<FileKind>())
            KindBox.Items.Add(new ComboBoxItem { Content = kind.ToString(), Tag = kind.ToString() });
        KindBox.SelectedIndex = 0;
        _ready = true;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        AddDrivePlaces();
        var flyout = new MenuFlyout();
        // At most ten files open at once, so a large selection cannot launch hundreds of programs.
        flyout.Items.Add(Item("Open", "\uE8E5", (_, _) => { foreach (var h in Picked.Take(10)) OpenPath(h.Path); }));
        flyout.Items.Add(Item("Show in folder", "\uE8DA", (_, _) => { if (Picked.FirstOrDefault() is { } h) Reveal(h.Path); }));
        // Folders are left out of the move; afterwards RemoveMoved drops hits whose files no
        // longer exist.
        DriveMove.AddMenu(flyout, _window, () =>
            [.. Picked.Where(h => !h.File.IsFolder).Select(h => h.Path)], RemoveMoved);
        Results.ContextFlyout = flyout;
        if (Environment.GetCommandLineArgs().Contains("--inside")) // Look inside starts on
        {
            // _ready is dropped around the change so the toggle does not start a search of its
            // own; the search below covers it.
            _ready = false; InsideToggle.IsChecked = true; _ready = true;
        }
        if (_window is not null) Run(_window.SearchText);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => _run?.Cancel();

    // Any change to the where or the filters is a fresh search.
    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready && _window is not null) Run(_window.SearchText);
    }

    /// <summary>Hits show first and grow as they are found.</summary>
    public async void Run(string text)
    {
        _run?.Cancel();
        _run = new CancellationTokenSource();
        // Kept locally so the checks after the await compare against this run's source, not
        // whichever one _run holds by then.
        var run = _run;
        var token = _run.Token;
        _hits.Clear();
        text = text.Trim();
        Hello.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Results.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        HelloTitle.Text = "Find your files quick, quick";
        Status.Text = "";
        if (text.Length == 0) return;
        var query = new SearchQuery(text)
        {
            LookInside = InsideToggle.IsChecked == true,
            ExactWords = ExactBox.IsChecked == true,
            MatchCase = CaseBox.IsChecked == true,
            IsPattern = PatternBox.IsChecked == true,
            IncludeHidden = HiddenBox.IsChecked == true,
            Kinds = KindBox.SelectedItem is ComboBoxItem { Tag: string k } && k.Length > 0
                ? new HashSet<FileKind> { Enum.Parse<FileKind>(k) } : new HashSet<FileKind>(),
            Places = Places()
        };
        var clock = Stopwatch.StartNew();
        StillLooking.Visibility = Visibility.Visible;
        try
        {
            if (TestHook.Sample())
            {
                foreach (var found in SampleData.SearchHits(query)) _hits.Add(new SearchHit(found));
            }
            else
            {
                var batch = new List<FoundFile>();
                long shown = clock.ElapsedMilliseconds;
                // ConfigureAwait(true) keeps the loop on the UI thread, which _hits and Status
                // require.
                await foreach (var found in FileSearch.Search(query, token).ConfigureAwait(true))
                {
                    batch.Add(found);
                    // Hits appear as they come, but never thousands of UI additions per second.
                    if (clock.ElapsedMilliseconds - shown > 150 || batch.Count >= 50)
                    {
                        Flush(batch, clock);
                        shown = clock.ElapsedMilliseconds;
                    }
                    // Counts the unflushed batch too, so the list never passes MaxResults;
                    // cancelling the token also stops the search producer, and the trailing Flush
                    // still adds what was collected.
                    if (_hits.Count + batch.Count >= MaxResults) { run.Cancel(); break; }
                }
                Flush(batch, clock);
            }
        }
        catch (BadPatternException)
        {
            Status.Text = "That pattern isn't valid. Try something like invoice|receipt.";
        }
        catch (OperationCanceledException) { }
        // A later Run replaces _run before this one resumes, so only the newest run may touch the
        // spinner and status; the older one just stops here.
        if (_run != run) return; // superseded by a newer search
        StillLooking.Visibility = Visibility.Collapsed;
        // Leaves the pattern error in place instead of overwriting it with a result count.
        if (!Status.Text.StartsWith("That pattern"))
        {
            // With 1,000 hits this reads "1,000 results (the first 1,000) · 2.3 s"; the suffix
            // appears only once the cap is reached.
            Status.Text = $"{_hits.Count:N0} result{(_hits.Count == 1 ? "" : "s")}" +
                          $"{(_hits.Count >= MaxResults ? " (the first 1,000)" : "")} · {clock.Elapsed.TotalSeconds:0.0} s";
            if (_hits.Count == 0)
            {
                Hello.Visibility = Visibility.Visible;
                Results.Visibility = Visibility.Collapsed;
                HelloTitle.Text = $"Nothing found for “{text}”";
                HelloText.Text = query.LookInside
                    ? "Try fewer words, or turn off Exact words in Filters."
                    : "Try part of the name, or Look inside files to search the words in your files.";
            }
        }
    }

    private void Flush(List<FoundFile> batch, Stopwatch clock)
    {
        foreach (var f in batch) _hits.Add(new SearchHit(f));
        batch.Clear();
        Status.Text = $"{_hits.Count:N0} result{(_hits.Count == 1 ? "" : "s")} · {clock.Elapsed.TotalSeconds:0.0} s";
    }

    private IEnumerable<SearchHit> Picked => Results.SelectedItems.OfType<SearchHit>();

    private static MenuFlyoutItem Item(string text, string glyph, RoutedEventHandler click)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += click;
        return item;
    }

    private void RemoveMoved()
    {
        // ToList first, because removing from _hits while enumerating it would throw. Path.Exists
        // holds for folder hits too.
        foreach (var hit in _hits.Where(h => !Path.Exists(h.Path)).ToList()) _hits.Remove(hit);
    }

    /// <summary>
    /// Falls back to a fresh scan when the page has no window.
    /// </summary>
    private IReadOnlyList<DriveRow> Drives => _window?.Drives ?? StorageScan.Drives();

    /// <summary>External drives as named places in Where, after the first two.</summary>
    private void AddDrivePlaces()
    {
        string? selected = (WhereBox.SelectedItem as ComboBoxItem)?.Tag as string;
        foreach (var item in WhereBox.Items.OfType<ComboBoxItem>()
            .Where(i => (i.Tag as string)?.StartsWith("drive:") ?? false).ToList())
            WhereBox.Items.Remove(item);
        // Drive places go after the two fixed entries, "Your folders" and "Every drive", and
        // before any dir: place.
        int at = 2;
        foreach (var drive in Drives.Where(d => d.IsExternal))
            WhereBox.Items.Insert(at++, new ComboBoxItem
            {
                Content = HomePage.DriveTitle(drive),
                Tag = "drive:" + DriveChanges.Root(drive)
            });
        // Only a selected drive place can vanish when the list is rebuilt; other selections stay
        // as they are.
        if (selected?.StartsWith("drive:") != true) return;
        var match = WhereBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == selected);
        // Selecting in code raises SelectionChanged; _ready off keeps that from starting a search.
        _ready = false;
        WhereBox.SelectedItem = match ?? WhereBox.Items[0];
        _ready = true;
        // The drive still exists and is selected again, so the current results stand.
        if (match is not null) return;
        // The selected drive is gone: its search is stopped and its hits dropped rather than left
        // pointing at a missing root. The stopped run is no longer current, so it leaves the
        // notice below alone.
        _run?.Cancel();
        _run = null;
        _hits.Clear();
        StillLooking.Visibility = Visibility.Collapsed;
        Status.Text = "Drive removed. Where is back to your folders; plug it in again to search it.";
    }

    /// <summary>Drives came or went, so the drive places are built again.</summary>
    public void DrivesChanged() => AddDrivePlaces();

    /// <summary>The folders to search, read once per search.</summary>
    private List<string> Places()
    {
        var choice = (WhereBox.SelectedItem as ComboBoxItem)?.Tag as string;
        if (choice == "all")
            return [.. Drives.Select(DriveChanges.Root)];
        // Drops the "drive:" prefix, six characters, leaving the root; "drive:E:\" gives "E:\".
        if (choice is not null && choice.StartsWith("drive:")) return [choice[6..]];
        // Drops the four-character "dir:" prefix.
        if (choice is not null && choice.StartsWith("dir:")) return [choice[4..]];
        // No selection or "home" both mean the user profile folder.
        return [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];
    }

    /// <summary>A folder pinned to Where: selected, without firing a search.</summary>
    public void Within(string folder)
    {
        // At most one dir: place exists; a new folder reuses it rather than adding another entry.
        var item = WhereBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string)?.StartsWith("dir:") ?? false);
        if (item is null) { item = new ComboBoxItem(); WhereBox.Items.Add(item); }
        item.Tag = "dir:" + folder;
        // The trailing backslash is trimmed so "C:\Work\" shows as "Work"; a root such as "C:\"
        // has no name and shows the path itself.
        var name = Path.GetFileName(folder.TrimEnd('\\'));
        item.Content = name is { Length: > 0 } ? name : folder;
        _ready = false;
        WhereBox.SelectedItem = item;
        _ready = true;
    }

    // Marks the matched words in the line shown from inside the file.
    private void Results_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.Item is not SearchHit hit || args.ItemContainer.ContentTemplateRoot is not FrameworkElement root) return;
        if (root.FindName("LineText") is not TextBlock text) return;
        // Containers are recycled, so highlights from the previous item are cleared first.
        text.TextHighlighters.Clear();
        // Semi-transparent yellow, alpha 0x73, so the text stays readable under it.
        var highlighter = new TextHighlighter { Background = new SolidColorBrush(WinColor.FromArgb(0x73, 0xFF, 0xD6, 0x0A)) };
        foreach (var (start, length) in hit.LineHighlights)
            highlighter.Ranges.Add(new TextRange { StartIndex = start, Length = length });
        // An empty highlighter is not added.
        if (highlighter.Ranges.Count > 0) text.TextHighlighters.Add(highlighter);
    }

    // ---- opening and revealing ----

    /// <summary>Double-tap anywhere on a row opens that file or folder.</summary>
    private void Results_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Results.SelectedItem is SearchHit hit) OpenPath(hit.Path);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string path) OpenPath(path);
    }

    // ShellExecute lets Windows pick the program, so a document opens in Word rather than being run.
    public static void OpenPath(string path)
    {
        // Failures to open are swallowed: a missing file or a type with no program does nothing.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException or InvalidOperationException) { }
    }

    /// <summary>Shows the file in its folder, selected, the way Explorer arrives there.</summary>
    public static void Reveal(string path)
    {
        // The path is quoted so spaces in it do not split the argument.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string path) Reveal(path);
    }
}
