using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Zenvador.Core;
using Zenvador.Core.Drives;

namespace Zenvador.Pages;

/// The whole PC in one window — a folder tree on the left, the folder's contents on the right,
/// and a search over names or file contents under the folder shown.
public sealed partial class ExplorePage : Page, IRescan, IDrivesChanged
{
	private MainWindow? _window;
	private string _folder = "";
	private string _sort = "name";
	private bool _descending;
	private System.Threading.CancellationTokenSource? _work;
	static readonly EnumerationOptions Top = new()
	{
		IgnoreInaccessible = true,
		AttributesToSkip = FileAttributes.System,
	};

	/// A folder to open on the next navigation; it wins over `--explore <folder>` on the command line.
	public static string? StartAt { get; set; }
	List<ExploreItem> _listing = [];
	readonly System.Collections.ObjectModel.ObservableCollection<ExploreItem> _shown = [];

	public ExplorePage()
	{
		InitializeComponent();
		Items.ItemsSource = _shown;
	}

	/// The folder shown on the right.
	public string Folder => _folder;

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		_window = e.Parameter as MainWindow;
		BuildTree();

		// Sample runs open Documents so the tree shows some depth.
		if (TestHook.Sample())
		{
			foreach (var node in Tree.RootNodes.Where(n => n.Content is TreeEntry { Name: "Documents" }))
			{
				node.HasUnrealizedChildren = false;
				foreach (var child in Subfolders(((TreeEntry)node.Content).Path))
					node.Children.Add(Node(Path.GetFileName(child), child));
				node.IsExpanded = true;
			}
		}

		// A folder handed over on the command line or through StartAt opens instead of the user's folder.
		var at = Environment.GetCommandLineArgs() is var argv && Array.IndexOf(argv, "--explore") is var i && i >= 0 && i + 1 < argv.Length
			? argv[i + 1] : null;
		// StartAt is used once and then cleared, so later navigations fall back to the command
		// line or the user's folder.
		at = StartAt ?? at;
		StartAt = null;
		// Runs on every navigation to this page, so it only stays single when the page instance is
		// new each time.
		if (Items.ContextFlyout is MenuFlyout menu)
			DriveMove.AddMenu(menu, _window, () => Picked.Where(p => !p.IsFolder).Select(p => p.Path).ToList(), () => Show(_folder));
		Show(at ?? (TestHook.Sample() ? SampleData.ExploreRoot : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));

		// --inside turns on searching inside files; --search runs the top line's words at once.
		if (Environment.GetCommandLineArgs().Contains("--inside"))
		{
			InsideToggle.IsChecked = true;
		}
		if (_window?.SearchText is { Length: > 0 } carried && Environment.GetCommandLineArgs().Contains("--search"))
		{
			Search(carried);
		}
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e) => _work?.Cancel();

	public void Rescan() => Show(_folder);

	// ── the tree ──────────────────────────────────────────────────────────────
	void BuildTree()
	{
		Tree.RootNodes.Clear();
		var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		List<(string Name, string Path, string Glyph)> places =
		[
			("Your folder", profile, "\uE77B"),
			("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "\uE8FC"),
			("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "\uE8A5"),
			("Downloads", Path.Combine(profile, "Downloads"), "\uE896"),
			("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "\uEB9F"),
			("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "\uE714"),
		];
		if (TestHook.Sample())
			places = [.. SampleData.ExplorePlaces()];
		foreach (var (name, path, glyph) in places)
			if (TestHook.Sample() || Directory.Exists(path))
				Tree.RootNodes.Add(Node(name, path, glyph));
		AddDriveNodes();
	}

	/// <summary>
	/// Falls back to a direct scan when the page was reached without a MainWindow.
	/// </summary>
	IReadOnlyList<DriveRow> Drives => _window?.Drives ?? StorageScan.Drives();

	/// One node per drive, each with its own Eject button.
	void AddDriveNodes()
	{
		foreach (var d in Drives)
			Tree.RootNodes.Add(Node(HomePage.DriveTitle(d), DriveChanges.Root(d), "\uEDA2", d));
	}

	/// The drive list changed: swap only the drive nodes, so the folders opened above stay open, and
	/// empty the list if the folder shown was on a drive that is gone.
	public void DrivesChanged()
	{
		// ToList takes a snapshot before removing, so RootNodes is not changed while it is being
		// enumerated. Only drive nodes go, so folder nodes above keep their expanded state.
		foreach (var node in Tree.RootNodes.Where(n => n.Content is TreeEntry e && e.Drive is not null).ToList())
			Tree.RootNodes.Remove(node);
		AddDriveNodes();
		// Nothing to clear when no folder has been shown yet, or when the folder shown is still on
		// a connected drive.
		if (TestHook.Sample() || _folder.Length == 0 || Drives.Any(d => DriveChanges.IsOn(_folder, d)))
			return;
		_work?.Cancel();
		_listing = [];
		_shown.Clear();
		Busy.IsActive = false;
		SearchBanner.Visibility = Visibility.Collapsed;
		Status.Text = "Drive removed. Plug it in again, or pick another place on the left.";
	}

	void TreeEject_Click(object sender, RoutedEventArgs e)
	{
		if (sender is FrameworkElement { Tag: TreeEntry { Drive: { } drive } })
			_window?.Eject(drive);
	}

	static TreeViewNode Node(string name, string path, string glyph = "\uE8B7", DriveRow? drive = null) => new()
	{
		Content = new TreeEntry(name, path, glyph, drive),
		HasUnrealizedChildren = true,
	};

	void Tree_Expanding(TreeView sender, TreeViewExpandingEventArgs args)
	{
		// Children are added once. Clearing HasUnrealizedChildren means a second expand does not
		// add the subfolders again.
		if (!args.Node.HasUnrealizedChildren || args.Node.Content is not TreeEntry entry)
			return;
		args.Node.HasUnrealizedChildren = false;
		foreach (var child in Subfolders(entry.Path))
			args.Node.Children.Add(Node(Path.GetFileName(child), child));
	}

	static IEnumerable<string> Subfolders(string path)
	{
		if (TestHook.Sample()) return SampleData.ExploreFolders(path);
		try
		{
			// Hidden folders and reparse points are left out of the tree. Folders that cannot be
			// read give no children instead of an error.
			return new DirectoryInfo(path).EnumerateDirectories("*", Top)
				.Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) == 0)
				.Select(d => d.FullName)
				.OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
				.ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// The folder could not be read, so the node ends up with no children.
			return [];
		}
	}

	/// Clicking a folder in the tree shows it on the right as well — no arrow to find.
	void Tree_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
	{
		if (args.InvokedItem is TreeViewNode { Content: TreeEntry entry } node)
		{
			Show(entry.Path);
			node.IsExpanded = true;
		}
	}

	// ── the folder on the right ───────────────────────────────────────────────
	async void Show(string folder)
	{
		_work?.Cancel();
		// Cancelling the token only stops the work if it has not started yet, and then the listing
		// is dropped. A List call that is already running finishes, and the check after the await
		// decides whether its result is used.
		var cts = _work = new System.Threading.CancellationTokenSource();
		_folder = folder;
		SearchBanner.Visibility = Visibility.Collapsed;
		// The trailing backslash is trimmed first. A root such as "C:\" has no parent, so Up is
		// disabled there.
		UpButton.IsEnabled = Directory.GetParent(folder.TrimEnd('\\')) is not null || TestHook.Sample();
		Crumbs.ItemsSource = Breadcrumbs(folder);
		Busy.IsActive = true;
		List<ExploreItem> found;
		try { found = await Task.Run(() => List(folder), cts.Token); }
		catch (OperationCanceledException) { return; }
		// Each Show or Search replaces _work. A listing that finishes after a newer request is
		// thrown away here, so it cannot overwrite the newer folder or results.
		if (cts.IsCancellationRequested)
			return;
		_listing = found;
		Busy.IsActive = false;
		Present(_listing);
		var files = _listing.Count(i => !i.IsFolder);
		Status.Text = $"{_listing.Count(i => i.IsFolder):N0} folders · {files:N0} files · {Bytes.Format(_listing.Where(i => !i.IsFolder).Sum(i => i.Size))}";
		_window?.SetTitle(Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } name ? name : folder);
	}

	static List<ExploreItem> List(string folder)
	{
		if (TestHook.Sample()) return SampleData.ExploreItems(folder);
		try
		{
			return new DirectoryInfo(folder).EnumerateFileSystemInfos("*", Top)
				.Where(e => (e.Attributes & FileAttributes.Hidden) == 0)
				.Select(e => e is DirectoryInfo dir
					? new ExploreItem { Path = dir.FullName, Name = dir.Name, IsFolder = true, ModifiedUtc = dir.LastWriteTimeUtc }
					: new ExploreItem { Path = e.FullName, Name = e.Name, Size = ((FileInfo)e).Length, ModifiedUtc = e.LastWriteTimeUtc, Kind = FileSearch.KindOf(e.Name) })
				.ToList();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// An unreadable or vanished folder shows as empty rather than throwing into the UI.
			return [];
		}
	}

	void Present(IEnumerable<ExploreItem> items)
	{
		var ordered = _sort switch
		{
			"date" => items.OrderBy(i => i.ModifiedUtc),
			"kind" => items.OrderBy(i => i.KindText),
			"size" => items.OrderBy(i => i.Size),
			_ => items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
		};
		IEnumerable<ExploreItem> chosen = _descending ? ordered.Reverse() : ordered;
		_shown.Clear();
		// OrderBy is a stable sort, so folders move ahead of files while each group keeps the
		// chosen order. This holds in descending order too, because the Reverse runs before it.
		foreach (var item in chosen.OrderBy(i => !i.IsFolder))
			_shown.Add(item);
	}

	static List<Crumb> Breadcrumbs(string folder)
	{
		List<Crumb> crumbs = [];
		// Walks from the folder up to the root, inserting at the front so the crumbs read root
		// first. The root crumb shows "C:" rather than "C:\".
		for (var dir = new DirectoryInfo(folder); dir is not null; dir = dir.Parent)
			crumbs.Insert(0, new Crumb(dir.Parent is null ? dir.FullName.TrimEnd('\\') : dir.Name, dir.FullName));
		return crumbs;
	}

	void Crumbs_ItemClicked(BreadcrumbBar sender, BreadcrumbBarItemClickedEventArgs args)
	{
		if (args.Item is Crumb crumb)
			Show(crumb.Path);
	}

	void Up_Click(object sender, RoutedEventArgs e)
	{
		var parent = Directory.GetParent(_folder.TrimEnd('\\'));
		if (parent is not null)
			Show(parent.FullName);
	}

	void Sort_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { Tag: string tag })
			return;
		// Clicking the same column again flips the direction. Clicking a new column always starts
		// ascending, because _descending is computed before _sort is overwritten.
		_descending = tag == _sort && !_descending;
		_sort = tag;
		// Sorts what is on screen, not _listing, so search results stay in view when the user
		// sorts them.
		Present(_shown.ToList());
	}

	// ── opening things ────────────────────────────────────────────────────────
	void Items_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => OpenSelected();

	void Items_KeyDown(object sender, KeyRoutedEventArgs e)
	{
		if (e.Key == VirtualKey.Enter) { OpenSelected(); e.Handled = true; }
		else if (e.Key == VirtualKey.Back) { Up_Click(this, new RoutedEventArgs()); e.Handled = true; }
	}

	void OpenSelected()
	{
		if (Items.SelectedItem is not ExploreItem item)
			return;
		if (item.IsFolder)
			Show(item.Path);
		else SearchPage.OpenPath(item.Path);
	}

	IEnumerable<ExploreItem> Picked => Items.SelectedItems.OfType<ExploreItem>();

	void MenuOpen_Click(object sender, RoutedEventArgs e) => OpenSelected();

	void MenuReveal_Click(object sender, RoutedEventArgs e)
	{
		if (Picked.FirstOrDefault() is { } item)
			SearchPage.Reveal(item.Path);
	}

	void MenuCopy_Click(object sender, RoutedEventArgs e) => Copy(string.Join(Environment.NewLine, Picked.Select(i => i.Path)));

	void ShowInExplorer_Click(object sender, RoutedEventArgs e)
	{
		// A failed start of explorer.exe is ignored.
		try { System.Diagnostics.Process.Start("explorer.exe", $"\"{_folder}\""); }
		catch (System.ComponentModel.Win32Exception) { }
	}

	void CopyPath_Click(object sender, RoutedEventArgs e) => Copy(_folder);

	static void Copy(string text)
	{
		// An empty selection or no folder leaves the clipboard as it was.
		if (text.Length == 0)
			return;
		var package = new DataPackage();
		package.SetText(text);
		Clipboard.SetContent(package);
	}

	// ── the whole PC in words ─────────────────────────────────────────────────
	void Inside_Click(object sender, RoutedEventArgs e)
	{
		if (_window?.SearchText is { Length: > 0 } text)
			Search(text);
	}

	void ClearSearch_Click(object sender, RoutedEventArgs e)
	{
		_window?.ClearSearch();
		Show(_folder);
	}

	/// Called from the top line as well: looks for names, or inside files with the toggle on, in the
	/// folder shown and every folder below it.
	public async void Search(string text)
	{
		text = text.Trim();
		if (text.Length == 0)
		{
			// An empty or blank query returns to the plain folder listing.
			Show(_folder);
			return;
		}
		_work?.Cancel();
		var cts = _work = new System.Threading.CancellationTokenSource();
		var inside = InsideToggle.IsChecked == true;
		SearchBanner.Visibility = Visibility.Visible;
		SearchBannerText.Text = $"{(inside ? "Inside files" : "Names")} matching “{text}” in {Path.GetFileName(_folder.TrimEnd('\\'))} and its folders";
		_shown.Clear();
		Busy.IsActive = true;
		var clock = System.Diagnostics.Stopwatch.StartNew();
		var query = new SearchQuery(text) { LookInside = inside, Places = [_folder] };
		try
		{
			var hits = TestHook.Sample() ? SampleData.SearchHits(query) : [];
			if (TestHook.Sample())
			{
				foreach (var file in hits)
					_shown.Add(Item(file));
			}
			else
			{
				// ConfigureAwait(true) keeps each loop step on the UI thread, which _shown and
				// Status require.
				await foreach (var file in FileSearch.Search(query, cts.Token).ConfigureAwait(true))
				{
					_shown.Add(Item(file));
					if (_shown.Count % 25 == 0)
						Status.Text = $"{_shown.Count:N0} found · still looking…";
					// Results stop at 1000 rows. The cancel makes FileSearch stop, and _work still
					// equals cts, so the final status below still runs.
					if (_shown.Count >= 1000) { cts.Cancel(); break; }
				}
			}
		}
		catch (BadPatternException)
		{
		}
		catch (OperationCanceledException)
		{
			// Cancelled by a newer Show or Search: that call now owns Busy and Status, so this one
			// leaves them alone. When the 1000-row cap cancels the search, it falls through to the
			// summary instead.
			if (_work != cts)
				return;
		}

		// Also covers a newer request made while the search finished without an exception.
		if (_work != cts)
			return;
		Busy.IsActive = false;
		Status.Text = $"{_shown.Count:N0} found · {clock.Elapsed.TotalSeconds:0.0} s";
	}

	ExploreItem Item(FoundFile f)
	{
		var under = Path.GetDirectoryName(f.Path) ?? "";
		// Results under the folder shown get a path relative to it. For example, with _folder
		// "C:\Users\a", a hit in "C:\Users\a\Docs\Work" shows "Docs › Work". Results from
		// elsewhere keep their full directory.
		var relative = under.StartsWith(_folder, StringComparison.OrdinalIgnoreCase)
			? under[_folder.Length..].TrimStart('\\')
			: under;
		return new ExploreItem
		{
			Path = f.Path,
			Name = f.Name,
			IsFolder = f.IsFolder,
			Size = f.Size,
			ModifiedUtc = f.ModifiedUtc,
			Kind = f.Kind,
			Under = relative.Replace("\\", " › "),
			Match = f.Lines is [var first, ..] ? first : null,
		};
	}

	/// Highlight as the row is realized, not at Show() time, so a long result list does not lay out every
	/// match up front.
	void Items_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
	{
		if (args.Item is not ExploreItem { Match: { } match } || args.ItemContainer.ContentTemplateRoot is not FrameworkElement root)
			return;
		if (root.FindName("LineText") is not TextBlock text)
			return;
		text.TextHighlighters.Clear();
		// Highlights count from the start of the line as read; the row shows it after a "line N: " prefix
		// and without its indentation, so both shifts go in before the ranges land.
		var shift = $"line {match.Number}: ".Length - (match.Text.Length - match.Text.TrimStart().Length);
		TextHighlighter highlighter = new()
		{
			Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x73, 0xFF, 0xD6, 0x0A)),
		};
		foreach (var (start, length) in match.Highlights)
		{
			// Skips hits whose start falls inside the trimmed indentation, since it would map to a
			// negative index.
			if (start + shift < 0)
				continue;
			highlighter.Ranges.Add(new TextRange { StartIndex = start + shift, Length = length });
		}
		if (highlighter.Ranges.Count > 0)
			text.TextHighlighters.Add(highlighter);
	}
}
