/*
 * Lets the user choose where files go, either their own S3 bucket or the archive service's bucket
 * reached after a device-link sign-in. It then lists what ArchiveScan finds, grouped by year, plus
 * paths queued from Cleanup, moves the selected files through ArchiveMover, and lists or restores
 * what the store's index records. OnNavigatedTo loads the saved bucket and account, or sample data
 * under TestHook, shows them, starts Rescan and then reads the plan through Account. Store()
 * builds a new S3Client on every call, so a bucket saved or a key fetched here applies to the next
 * move, index read or restore. While _cts is set a move is running: Move stays disabled, and
 * Cancel or leaving the page cancels it.
 */
using System.IO;
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Zenvador.Core;
using Zenvador.Core.Archive;
using Zenvador.Core.Cloud;

namespace Zenvador.Pages;

/// <summary>
/// Cloud drive: old photos and videos, and what Cleanup hands over, moved to the archive's store
/// (the user's own bucket, or the archive service's) and brought back one at a time.
/// </summary>
public sealed partial class CloudPage : Page, IRescan
{
    /// <summary>
    /// A single HttpClient is shared by every page instance and by every S3Client and IxtezaClient
    /// built here.
    /// </summary>
    static readonly HttpClient Http = new();
    /// <summary>
    /// Static so Cleanup can queue paths before any CloudPage exists; OnNavigatedTo moves its
    /// contents into _developer and empties it, so each queued path is taken from the queue by one
    /// visit only.
    /// </summary>
    static readonly List<string> Queued = [];
    /// <summary>
    /// Built in code rather than in the page's XAML: OnNavigatedTo hands it to the window's action
    /// area through SetAction, and Years_SelectionChanged keeps its caption and enabled state
    /// current.
    /// </summary>
    readonly Button _move = new() { Content = "Move to cloud", IsEnabled = false };
    MainWindow? _window;
    /// <summary>
    /// Cleanup's paths for this visit; Rescan turns them into files again on every scan.
    /// </summary>
    List<string> _developer = [];
    OwnBucket? _own;
    CloudAccount? _account;
    /// <summary>
    /// _plan is the plan name ShowStore appends; _note is a one-off message shown after the store
    /// text, set by failures and cleared by Account and Forget.
    /// </summary>
    string? _plan, _note;
    /// <summary>
    /// Non-null only while a move runs.
    /// </summary>
    CancellationTokenSource? _cts;

    public CloudPage()
    {
        InitializeComponent();
        _move.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        _move.Click += Move_Click;
    }

    /// <summary>Rows Cleanup set to "Move to cloud", kept until the page opens.</summary>
    public static void QueueDeveloperPaths(IEnumerable<string> paths) => Queued.AddRange(paths);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        _window?.SetAction(_move);
        // The spread makes a new list before Queued is cleared, so the background scan in Rescan
        // still sees these paths.
        _developer = [.. Queued];
        Queued.Clear();
        var sample = TestHook.Sample();
        // Sample runs use fixed data and skip the network; otherwise the saved own bucket and the
        // saved sign-in are read, and either may be null.
        _own = sample ? SampleData.OwnBucket() : new CloudAccounts().ArchiveBucket();
        _account = sample ? SampleData.CloudAccount() : CloudSecrets.Load();
        ShowStore();
        if (sample) ShowIndex(SampleData.ArchiveIndex());
        Rescan();
        // The plan is read on every visit; the key only when the user asks for space.
        if (!sample) await Account(key: false);
    }

    /// <summary>
    /// Stops a move that is still running; Move_Click then reports "Stopped." and rescans.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) => _cts?.Cancel();

    /// <summary>The own bucket when there is one, else the archive's once it has a key.</summary>
    IArchiveStore? Store() => (_own?.Key ?? _account?.Key) is { } key ? new S3Client(key, Http) : null;

    /// <summary>
    /// Builds three parts: where files go, the sign-in state with the plan when known, then _note.
    /// For example, with no own bucket and an account that has no key and no email, it reads
    /// "Choose where files go… Signed in to the archive as this PC." and only Sign out and the key
    /// button show.
    /// </summary>
    void ShowStore()
    {
        StoreText.Text = (_own is { } own ? $"Files go to your own bucket, {own.Where}. "
                : _account?.Key is { } key ? $"Files go to your archive, {key.Bucket}. "
                : "Choose where files go: your own S3 bucket, or space in the archive. ")
            + (_account is null ? "Not signed in to the archive. "
                : $"Signed in to the archive as {_account.Email ?? "this PC"}{(_plan is null ? "" : ", plan " + _plan)}. ")
            + _note;
        SignInButton.Visibility = Shown(_account is null);
        SignOutButton.Visibility = Shown(_account is not null);
        // The key button shows only when signed in without an archive key; Key_Click asks the
        // service for one.
        KeyButton.Visibility = Shown(_account is { Key: null });
    }

    static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    // ── where files go ──
    async void Own_Click(object sender, RoutedEventArgs e)
    {
        var provider = new ComboBox { Header = "Service", ItemsSource = S3Provider.All.Select(p => p.Name).ToList() };
        TextBox endpoint = Field("Endpoint"), region = Field("Region"), bucket = Field("Bucket"), keyId = Field("Access key id");
        var secret = new PasswordBox { Header = "Secret access key" };
        var help = Parts.Text("", 12, secondary: true);
        // SelectedIndex is -1 when nothing is chosen, so it is clamped to the first provider.
        S3Provider P() => S3Provider.All[Math.Max(0, provider.SelectedIndex)];
        // Picking a provider resets help, region and endpoint; when the provider cannot derive an
        // endpoint from the region it gives null and the field is emptied for the user to fill in.
        provider.SelectionChanged += (_, _) => { help.Text = P().Help; region.Text = P().DefaultRegion; endpoint.Text = P().EndpointFor(region.Text) ?? ""; };
        // A region edit replaces the endpoint only when the provider can derive one, so a
        // hand-typed endpoint survives for providers that cannot.
        region.TextChanged += (_, _) => { if (P().EndpointFor(region.Text) is { } url) endpoint.Text = url; };
        // Set after the handlers are attached, so the change fills help, region and endpoint for
        // the first provider.
        provider.SelectedIndex = 0;
        // Reads the fields afresh on every call, so the check and the save use what is typed at
        // that moment.
        OwnBucket Typed() => OwnBucket.From(P().Id, endpoint.Text, region.Text, bucket.Text, keyId.Text, secret.Password);
        // Kept only once a test file went in, came back and was deleted.
        if (!await Form(XamlRoot, "Your own bucket", new StackPanel { Spacing = 8, Children = { provider, help, endpoint, region, bucket, keyId, secret } },
                "Check and save", async () => OwnBucket.Problem(endpoint.Text, region.Text, bucket.Text, keyId.Text, secret.Password)
                                              ?? await StoreCheck.Test(new S3Client(Typed().Key, Http))))
            return;
        // _own is assigned before the save runs, so if saving throws InvalidOperationException the
        // bucket is still used on this page and _note shows the reason.
        try { new CloudAccounts().SaveArchiveBucket(_own = Typed()); }
        catch (InvalidOperationException ex) { _note = ex.Message; }
        ShowStore();
    }

    async void SignIn_Click(object sender, RoutedEventArgs e) => await SignIn();
    async void Key_Click(object sender, RoutedEventArgs e) => await Account(key: true);

    /// <summary>Signs in by device link: the browser confirms the code shown here.</summary>
    async Task SignIn()
    {
        var client = new IxtezaClient(Http);
        try
        {
            // Starts a device link named after this PC; the user code it returns is shown in the
            // dialog.
            var start = await client.StartLink(Environment.MachineName);
            var link = new HyperlinkButton { Content = "Open the sign-in page", NavigateUri = new Uri(start.VerifyUrl) };
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Sign in to the archive", CloseButtonText = "Cancel",
                Content = new StackPanel { Children = { Parts.Text("Confirm this code in your browser:"), Parts.Text(start.UserCode, 28, bold: true), link } } };
            // Closing the dialog with Cancel cancels this token and so ends the wait for approval.
            var waiting = new CancellationTokenSource();
            dialog.Closed += (_, _) => waiting.Cancel();
            // Not awaited yet: the dialog stays open while the approval is polled below.
            var shown = dialog.ShowAsync();
            // The browser is opened without waiting for it; the link button stays as a fallback.
            _ = Windows.System.Launcher.LaunchUriAsync(link.NavigateUri);
            LinkPoll poll;
            try { poll = await client.WaitForApproval(start, waiting.Token); }
            finally { dialog.Hide(); }
            await shown;
            // Only Approved clears the note; Declined gets its own wording, and any other state is
            // reported as not confirmed in time.
            _note = poll.State == LinkState.Approved ? null : "The sign-in was " + (poll.State == LinkState.Declined ? "declined." : "not confirmed in time.");
            if (_note != null) { ShowStore(); return; }
            // The token is expected to be present once the link is approved; the saved account has
            // no archive key yet.
            CloudSecrets.Save(_account = new CloudAccount(poll.Token!, poll.Email));
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is IxtezaException or HttpRequestException or InvalidOperationException)
        {
            _note = "Sign-in failed: " + ex.Message;
            ShowStore();
            return;
        }
        // A fresh sign-in goes straight on to read the plan and ask for the archive key, which may
        // open Get space.
        await Account(key: true);
    }

    /// <summary>
    /// The plan, and with key the archive's bucket key. A payment refusal opens the service's own
    /// Get space page; only its Done asks for the key again, so nothing here passes the refusal.
    /// </summary>
    async Task Account(bool key)
    {
        // Nothing to read when not signed in.
        if (_account is not { } account) return;
        var client = new IxtezaClient(Http) { Token = account.Token };
        // Cleared first so an earlier message does not outlive a successful call.
        _note = null;
        try
        {
            // The plan is read first; if that call throws, no key is asked for.
            _plan = (await client.Archive()).Plan;
            // The record copy adds the new key to the account, and the whole account is saved
            // again.
            if (key) CloudSecrets.Save(_account = account with { Key = await client.CreateArchiveKey() });
        }
        catch (IxtezaException ex) when (ex.NeedsPayment && key)
        {
            var result = await SpaceDialog.Show(XamlRoot, ActualTheme, account.Token);
            // Done tries the key again, which can open the dialog once more if payment is still
            // refused; these branches return early because the nested call shows the store itself.
            if (result == SpaceResult.Done) { await Account(key: true); return; }
            if (result == SpaceResult.SignedOut) { await SignIn(); return; }
            // Any other result leaves the account without a key and falls through to ShowStore.
            if (result == SpaceResult.NoWebView) _note = "Get space needs the Microsoft Edge WebView2 runtime.";
        }
        catch (IxtezaException ex) when (ex.SignedOut) { Forget(); _note = "The archive signed this PC out: sign in again."; }
        catch (Exception ex) when (ex is IxtezaException or HttpRequestException or InvalidOperationException) { _note = ex.Message; }
        // Reached after success and after every handled failure, so the sign-in buttons match the
        // account.
        ShowStore();
    }

    /// <summary>The saved sign-in is gone, so Sign in shows again.</summary>
    void Forget()
    {
        CloudSecrets.Forget();
        _account = null;
        // The plan and any message belonged to the old sign-in.
        _plan = _note = null;
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // With no account there is no token to revoke.
        if (_account is not { } account) return;
        try
        {
            // Revoked first: forgetting the token here alone would leave it live.
            await new IxtezaClient(Http) { Token = account.Token }.SignOut();
            Forget();
        }
        // The service has ended the token already: nothing is left live.
        catch (IxtezaException ex) when (ex.SignedOut) { Forget(); }
        catch (Exception ex) when (ex is IxtezaException or HttpRequestException) { _note = "Signing out failed: " + ex.Message; }
        ShowStore();
    }

    // ── what can go ──
    public async void Rescan()
    {
        // Marks the window as scanning until the list is rebuilt.
        _window?.SetScan(true);
        // Captured before the await so the background task reads this list even if a later
        // navigation replaces _developer.
        var developer = _developer;
        // Sample runs show no Cleanup files; otherwise the folder scan and Cleanup's paths both
        // walk the disk off the UI thread.
        var (found, queued) = TestHook.Sample() ? (SampleData.ArchiveFiles(), [])
            : await Task.Run(() => (ArchiveScan.Scan(ArchiveScan.FoldersForThisUser(), DateTime.UtcNow), Files(developer)));
        Years.Items.Clear();
        // The Cleanup row goes first, so when present it is at index 0 and is preselected below.
        if (queued.Count > 0) Years.Items.Add(Row("From Cleanup", queued));
        foreach (var year in ArchiveScan.ByYear(found)) Years.Items.Add(Row(year.Year.ToString(), year.Files));
        if (queued.Count > 0) Years.SelectedItems.Add(Years.Items[0]);
        Nothing.Visibility = Shown(Years.Items.Count == 0);
        // Called directly with no event so the Move caption and enabled state follow the rebuilt
        // selection.
        Years_SelectionChanged(Years, null);
        _window?.SetScan(false);
    }

    /// <summary>Cleanup's paths as files, a folder standing for every file under it, kept by their whole path.</summary>
    static List<ArchiveFile> Files(IEnumerable<string> paths) =>
        [.. paths.SelectMany(p => Directory.Exists(p)
                ? Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                : File.Exists(p) ? [p] : Enumerable.Empty<string>())
            .Select(p => new FileInfo(p))
            .Select(f => new ArchiveFile(f.FullName, "Developer", f.FullName.Replace(":", ""), f.Length, f.LastWriteTimeUtc))];

    /// <summary>
    /// The Tag carries the row's files so Picked can collect them. For 3 files of 1, 2 and 3 MB the
    /// row reads "name · 3 files ·" followed by Bytes.Format of 6 MB.
    /// </summary>
    static ListViewItem Row(string name, IReadOnlyList<ArchiveFile> files) =>
        new() { Content = $"{name} · {files.Count:N0} files · {Bytes.Format(files.Sum(f => f.Bytes))}", Tag = files };

    /// <summary>
    /// Joins the files of every selected row into one new list.
    /// </summary>
    List<ArchiveFile> Picked => [.. Years.SelectedItems.OfType<ListViewItem>().SelectMany(i => (IReadOnlyList<ArchiveFile>)i.Tag)];

    void Years_SelectionChanged(object sender, SelectionChangedEventArgs? e)
    {
        var bytes = Picked.Sum(f => f.Bytes);
        _move.Content = bytes == 0 ? "Move to cloud" : $"Move {Bytes.Format(bytes)} to cloud";
        // Enabled only with something selected and no move running.
        _move.IsEnabled = bytes > 0 && _cts is null;
    }

    async void Move_Click(object sender, RoutedEventArgs e)
    {
        // Taken once, so later selection changes do not alter what this move handles.
        var files = Picked;
        var total = files.Sum(f => f.Bytes);
        // With no own bucket and no archive key there is nowhere to upload; Ask with no primary
        // shows a plain OK message.
        if (Store() is not { } store)
        {
            await Ask(XamlRoot, "Choose where files go first", "Use your own bucket, or sign in to the archive.", null);
            return;
        }
        if (!await Ask(XamlRoot, $"Move {files.Count:N0} files · {Bytes.Format(total)} to the cloud?",
                "Each file is uploaded and checked against the copy here; only then does it go to the Recycle Bin.", "Move"))
            return;
        // The field blocks the Move button and lets Cancel reach this move; the local copy keeps
        // the token after the field is cleared.
        var cts = _cts = new CancellationTokenSource();
        _move.IsEnabled = false;
        CancelButton.Visibility = MoveProgress.Visibility = Visibility.Visible;
        // Kept at least 1 so the bar's maximum is never zero.
        MoveProgress.Maximum = Math.Max(1, total);
        // One slot per MoveResult value, counted by its numeric value in the order listed below.
        var counts = new int[4];
        var told = new List<string>();
        // Progress posts each report to the context it was created on, here the UI thread, so the
        // controls can be set directly.
        var progress = new Progress<(int Done, long Bytes)>(p =>
            (MoveProgress.Value, MoveStatus.Text) = (p.Bytes, $"Moving {p.Done:N0} of {files.Count:N0} · {Bytes.Format(p.Bytes)} of {Bytes.Format(total)}"));
        try
        {
            await new ArchiveMover(store, Environment.MachineName).Move(files, progress, cts.Token, o =>
            {
                counts[(int)o.Result]++;
                // Only the first five errors are kept for the summary.
                if (o.Error is not null && told.Count < 5) told.Add($"{Path.GetFileName(o.File.Path)}: {o.Error}");
            });
        }
        catch (Exception ex) when (ex is OperationCanceledException or S3Exception or HttpRequestException or IOException)
        {
            // The reason for stopping comes before the per-file errors.
            told.Insert(0, ex is OperationCanceledException ? "Stopped." : "Stopped: " + ex.Message);
        }
        // Cleared before Rescan so Years_SelectionChanged can enable Move again.
        _cts = null;
        CancelButton.Visibility = MoveProgress.Visibility = Visibility.Collapsed;
        // In MoveResult's order: moved, uploaded but kept, failed, changed.
        string[] outcome = ["moved", "in the cloud but kept here (in use)", "failed and stayed here", "changed since the scan and stayed here"];
        // Zero counts are left out except "moved". Counts [3, 0, 1, 0] give "3 moved · 1 failed
        // and stayed here"; all zeros give "0 moved".
        MoveStatus.Text = string.Join(" · ", counts.Select((n, i) => (n, i)).Where(c => c.n > 0 || c.i == 0).Select(c => $"{c.n:N0} {outcome[c.i]}"))
                          + string.Concat(told.Select(t => "\n" + t));
        // Rescanning drops the moved files from the list and refreshes the year totals.
        Rescan();
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // ── what is in the cloud ──
    async void Index_Click(object sender, RoutedEventArgs e)
    {
        // Without a store there is no index to read.
        if (Store() is not { } store) { IndexStatus.Text = "Choose where files go first."; return; }
        // The index comes from the store, so it can list files moved from any PC writing to it.
        try { ShowIndex(await new ArchiveMover(store, Environment.MachineName).ReadIndex()); }
        catch (Exception ex) when (ex is S3Exception or HttpRequestException or System.Text.Json.JsonException) { IndexStatus.Text = ex.Message; }
    }

    void ShowIndex(List<IndexEntry> entries)
    {
        Index.Items.Clear();
        foreach (var x in entries)
            Index.Items.Add(new ListViewItem { Content = $"{x.Path} · {Bytes.Format(x.Bytes)} · moved {x.ArchivedUtc.ToLocalTime():d}", Tag = x });
        IndexStatus.Text = $"{entries.Count:N0} files · {Bytes.Format(entries.Sum(x => x.Bytes))}";
    }

    async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected or no store is set.
        if (Index.SelectedItem is not ListViewItem { Tag: IndexEntry entry } || Store() is not { } store) return;
        IndexStatus.Text = "Bringing back " + Path.GetFileName(entry.Path) + "…";
        // The status shows the path that Restore reports.
        try { IndexStatus.Text = "Brought back to " + await new ArchiveMover(store, Environment.MachineName).Restore(entry); }
        catch (Exception ex) when (ex is S3Exception or HttpRequestException or IOException or UnauthorizedAccessException) { IndexStatus.Text = ex.Message; }
    }

    // ── dialogs both Cloud pages use ──
    internal static TextBox Field(string header, string text = "") => new() { Header = header, Text = text };

    /// <summary>A question, or with no primary a message; true when the primary was pressed.</summary>
    internal static async Task<bool> Ask(XamlRoot root, string title, string text, string? primary) =>
        await new ContentDialog { XamlRoot = root, Title = title, Content = Parts.Text(text), PrimaryButtonText = primary ?? "",
            CloseButtonText = primary is null ? "OK" : "Cancel", DefaultButton = ContentDialogButton.Primary }.ShowAsync() == ContentDialogResult.Primary;

    /// <summary>A form that stays open, saying what is wrong, until check answers null; true when it was kept.</summary>
    internal static async Task<bool> Form(XamlRoot root, string title, UIElement body, string primary, Func<Task<string?>> check)
    {
        var error = Parts.Text("");
        var dialog = new ContentDialog { XamlRoot = root, Title = title, Content = new ScrollViewer { Content = new StackPanel { Spacing = 8, Children = { body, error } } },
            PrimaryButtonText = primary, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog waiting while check runs asynchronously.
            var deferral = args.GetDeferral();
            error.Text = "Checking…";
            // A null answer becomes an empty string, which lets the dialog close.
            error.Text = await check() ?? "";
            // Any text cancels the close, so the form stays open with the problem shown beneath
            // it.
            args.Cancel = error.Text.Length > 0;
            deferral.Complete();
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
