using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Norvavan.Cloud;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Zenvador.Core;
using Zenvador.Core.Cloud;

namespace Zenvador.Pages;

/// <summary>
/// Cloud files: the user's own S3-compatible accounts, and a browser over the chosen one's bucket.
/// Keys stay in the vault; every failure is told in one sentence.
/// </summary>
public sealed partial class CloudFilesPage : Page
{
    readonly CloudAccounts _accounts = new();
    /// <summary>
    /// One token for the page's whole life: leaving the page cancels it, and it is never replaced.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    MainWindow? _window;
    CloudBrowser? _browser;

    public CloudFilesPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        Detail.Text = SectionText.Detail(Section.CloudFiles);
        ShowAccounts(null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => _cts.Cancel();

    /// <summary>
    /// Null when nothing is selected or the row's tag is not a CloudItem.
    /// </summary>
    CloudItem? Picked => (Items.SelectedItem as ListViewItem)?.Tag as CloudItem;

    void ShowAccounts(string? select)
    {
        Accounts.Items.Clear();
        // Sample mode lists sample accounts instead of the saved ones.
        foreach (var a in TestHook.Sample() ? SampleData.CloudAccounts() : _accounts.Load())
            Accounts.Items.Add(new ListViewItem { Content = new StackPanel { Children = { Parts.Text(a.Name), Parts.Text(a.Bucket, 12, secondary: true) } }, Tag = a });
        NoAccounts.Visibility = Accounts.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Picks the account whose id is select, else the first. Setting the selection fires
        // Accounts_SelectionChanged, which opens that account's bucket.
        Accounts.SelectedItem = Accounts.Items.OfType<ListViewItem>().FirstOrDefault(i => ((CloudAccountRecord)i.Tag).Id == select) ?? Accounts.Items.FirstOrDefault();
        // With no accounts nothing gets selected, so the selection handler never runs; the old
        // browser and listing are cleared here instead.
        if (Accounts.Items.Count == 0) { _browser = null; Show(); }
    }

    /// <summary>One step with the busy ring on, then the listing unless told not to; false when it failed.</summary>
    async Task<bool> Run(Func<CancellationToken, Task> step, bool list = true)
    {
        Busy.IsActive = true;
        // The listing is redrawn only on success. On failure Status keeps the error text, and a
        // cancelled token is reported the same way.
        try { await step(_cts.Token); if (list) Show(); return true; }
        catch (Exception ex) { Status.Text = CloudAccounts.ErrorText(ex); return false; }
        finally { Busy.IsActive = false; }
    }

    void Show()
    {
        Items.Items.Clear();
        var b = _browser;
        // For example, query "cat", root "photos" and path "2020/" give “cat” in photos/2020/.
        Where.Text = b is null ? "" : (b.Query is { } q ? $"“{q}” in " : "") + b.Root + "/" + b.Path;
        MoreButton.Visibility = b?.HasMore == true ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = b is null ? "" : $"{b.Items.Count:N0} items" + (b.Truncated ? ", the first found" : "");
        foreach (var i in b?.Items ?? [])
            Items.Items.Add(new ListViewItem { Tag = i, Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
            {
                new FontIcon { Glyph = i.Kind == CloudItemKind.Folder ? "\uE8B7" : "\uE8A5", FontSize = 16 },
                Parts.Text(b!.Query is null ? i.Name : i.Path),
                Parts.Text(i.Kind == CloudItemKind.Folder ? "" : $"{Bytes.Format(i.Size ?? 0)} · {i.Modified?.LocalDateTime:g}", 12, secondary: true),
            } } });
    }

    // ── accounts ──
    async void Accounts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((Accounts.SelectedItem as ListViewItem)?.Tag is not CloudAccountRecord record) return;
        // Dropped before the new account opens, so no command reaches the previous bucket
        // meanwhile; Browse answers false while it is null.
        _browser = null;
        Show();
        await Run(async ct =>
        {
            var store = TestHook.Sample() ? SampleData.CloudFiles() : _accounts.Open(record);
            // Cloud drive's bucket, adopted here: once it tests well, its old copy can go.
            if (record.Id == CloudAccounts.LegacyId)
            {
                await CloudAccounts.Test(store, record.Bucket, ct);
                // Marked only after Test returned; a failed test throws past this, and Run shows
                // the error.
                _accounts.MigrationTested(record.Id);
            }
            var browser = new CloudBrowser(store, record.Bucket);
            await browser.OpenAsync("", ct);
            // Another account may have been picked meanwhile.
            if ((Accounts.SelectedItem as ListViewItem)?.Tag as CloudAccountRecord == record) _browser = browser;
        });
    }

    async void Add_Click(object sender, RoutedEventArgs e)
    {
        // The presets file beside the app is read again on every Add.
        var presets = CloudPresets.Load(Path.Combine(AppContext.BaseDirectory, "providers.json"));
        var provider = new ComboBox { Header = "Service", ItemsSource = presets.Select(p => p.Name).ToList() };
        TextBox name = CloudPage.Field("Name"), endpoint = CloudPage.Field("Endpoint"), region = CloudPage.Field("Region"),
            bucket = CloudPage.Field("Bucket"), keyId = CloudPage.Field("Access key id");
        var secret = new PasswordBox { Header = "Secret access key" };
        var hint = Parts.Text("", 12, secondary: true);
        // With no service selected (index -1), the first preset is used.
        ProviderPreset P() => CloudPresets.Find(presets, presets[Math.Max(0, provider.SelectedIndex)].Id);
        // Choosing a service resets region and endpoint to its defaults. The hint joins the region
        // hint and the caveats, trimmed when either is empty.
        provider.SelectionChanged += (_, _) => (region.Text, endpoint.Text, hint.Text) = (CloudPresets.DefaultRegion(P()),
            CloudPresets.EndpointFor(P(), CloudPresets.DefaultRegion(P())), (CloudPresets.RegionHint(P()) + " " + P().Caveats).Trim());
        // Only a non-empty endpoint from the region replaces the field, so a typed endpoint
        // survives regions the service has no URL for.
        region.TextChanged += (_, _) => { if (CloudPresets.EndpointFor(P(), region.Text) is { Length: > 0 } url) endpoint.Text = url; };
        // Set after the handlers are attached, so the first preset fills the fields at once.
        provider.SelectedIndex = 0;
        CloudSecret Secret() => new(keyId.Text.Trim(), secret.Password.Trim());
        CloudAccountRecord? record = null;
        // The key is tried against the bucket before anything is saved.
        if (!await CloudPage.Form(XamlRoot, "Add cloud storage", new StackPanel { Spacing = 8, Children = { name, provider, hint, endpoint, region, bucket, keyId, secret } },
                "Test and save", async () =>
                {
                    if (CloudAccounts.Problem(name.Text, endpoint.Text, region.Text, bucket.Text, keyId.Text, secret.Password) is { } problem) return problem;
                    // Rebuilt on every press with a new id. When the form is kept, this holds the
                    // record that just tested well.
                    record = CloudAccounts.From(CloudAccounts.NewId(), name.Text, P().Id, endpoint.Text, region.Text, bucket.Text, CloudPresets.DefaultAddressing(P()));
                    try { await CloudAccounts.Test(CloudAccounts.Open(record, Secret()), record.Bucket); return null; }
                    catch (Exception ex) { return CloudAccounts.ErrorText(ex); }
                }))
            return;
        // The Form returned true only after the check built record and answered null, so record is
        // set. The saved id selects the new account.
        try { ShowAccounts(_accounts.Save(record!, Secret()).Id); }
        catch (Exception ex) { Status.Text = CloudAccounts.ErrorText(ex); }
    }

    async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((Accounts.SelectedItem as ListViewItem)?.Tag is not CloudAccountRecord record
            || !await CloudPage.Ask(XamlRoot, $"Remove {record.Name}?", "Zenvador forgets this account and its key. The files in the bucket stay.", "Remove"))
            return;
        _accounts.Remove(record.Id);
        ShowAccounts(null);
    }

    // ── the bucket ──
    async void Items_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Double-tapping anything but a folder opens its details.
        if (Picked is { Kind: CloudItemKind.Folder } item) await Browse((b, ct) => b.OpenAsync(item.Path, ct));
        else Details_Click(sender, e);
    }

    async void Up_Click(object sender, RoutedEventArgs e) => await Browse((b, ct) => b.UpAsync(ct));
    async void Refresh_Click(object sender, RoutedEventArgs e) => await Browse((b, ct) => b.RefreshAsync(ct));
    async void More_Click(object sender, RoutedEventArgs e) => await Browse((b, ct) => b.LoadMoreAsync(ct));
    async void Search_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) =>
        await Browse((b, ct) => b.SearchAsync(args.QueryText, ct));

    /// <summary>A step on the bucket shown, then its listing; false when there is none or the step failed.</summary>
    Task<bool> Browse(Func<CloudBrowser, CancellationToken, Task> step, bool list = true) =>
        _browser is { } b ? Run(ct => step(b, ct), list) : Task.FromResult(false);

    async void Details_Click(object sender, RoutedEventArgs e)
    {
        if (Picked is not { } item) return;
        var text = "";
        // No listing afterwards. The dialog shows only when the step succeeded and text was
        // filled.
        if (await Browse(async (b, ct) =>
            {
                if (item.Kind == CloudItemKind.Folder)
                {
                    var (n, more) = await b.CountAsync(item, ct);
                    // For example "docs/" with 1200 counted and more left reads "docs/" then
                    // "1,200+ items".
                    text = $"{item.Path}\n{n:N0}{(more ? "+" : "")} items";
                    return;
                }
                var i = await b.StatAsync(item.Path, ct);
                text = $"{i.Path}\n{Bytes.Format(i.Size ?? 0)} · {i.Modified?.LocalDateTime:g}\n{i.ContentType}\n{i.ETag}";
            }, false))
            await CloudPage.Ask(XamlRoot, item.Name, text, null);
    }

    async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        // Checked before picking, so no picker opens when no bucket is shown.
        if (_browser is null || await Pick(picker).PickSingleFileAsync() is not { } file) return;
        if (await Browse(async (b, ct) =>
            {
                // Fail first, so an object already there is never overwritten without asking.
                try { await b.UploadAsync(file.Path, OverwriteMode.Fail, ct); }
                catch (CloudException ex) when (ex.Code == CloudErrorCode.Conflict)
                {
                    var answer = await new ContentDialog { XamlRoot = XamlRoot, Title = file.Name + " is already here", Content = Parts.Text("Replace it, or keep both?"),
                        PrimaryButtonText = "Replace", SecondaryButtonText = "Keep both", CloseButtonText = "Cancel" }.ShowAsync();
                    // Cancel becomes a cancellation, so Run returns false and no "Uploaded" line
                    // appears.
                    if (answer == ContentDialogResult.None) throw new OperationCanceledException();
                    await b.UploadAsync(file.Path, answer == ContentDialogResult.Primary ? OverwriteMode.Replace : OverwriteMode.Rename, ct);
                }
                await b.RefreshAsync(ct);
            }))
            Status.Text = "Uploaded " + file.Name + ".";
    }

    async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (Picked is not { Kind: CloudItemKind.File } item) return;
        var picker = new FileSavePicker { SuggestedFileName = item.Name };
        // The save picker needs at least one file type; a name with no extension gets ".".
        picker.FileTypeChoices.Add("File", [Path.GetExtension(item.Name) is { Length: > 0 } ext ? ext : "."]);
        if (await Pick(picker).PickSaveFileAsync() is { } file && await Browse((b, ct) => b.DownloadAsync(item, file.Path, ct), false))
            Status.Text = "Downloaded to " + file.Path + ".";
    }

    /// <summary>Pickers need the window they belong to.</summary>
    T Pick<T>(T picker)
    {
        // Without a window from navigation, the picker is returned uninitialized.
        if (_window is not null) InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_window));
        return picker;
    }

    async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Picked is not { } item) return;
        var name = CloudPage.Field("New name", item.Name);
        // A rename is a move in the same folder: the dialog's Rename is its confirmation.
        var kept = false;
        // The name is checked inside the dialog, which stays open until it passes; the bucket is
        // touched only once it is kept.
        if (await CloudPage.Form(XamlRoot, "Rename " + item.Name, name, "Rename",
                () => Task.FromResult(CloudBrowser.ValidName(name.Text) ? null : "A name can't be empty or hold / or \\."))
            && await Browse(async (b, ct) => { kept = Kept(await b.RenameAsync(item, name.Text, OverwriteMode.Fail, true, ct)); await b.RefreshAsync(ct); }))
            Status.Text = kept ? $"Copied as {name.Text}, but {item.Name} couldn't be deleted: it is still there."
                : "Renamed to " + name.Text + ".";
    }

    void Move_Click(object sender, RoutedEventArgs e) => MoveOrCopy(move: true);
    void Copy_Click(object sender, RoutedEventArgs e) => MoveOrCopy(move: false);

    /// <summary>To a typed folder of the same bucket; the dialog's Move is the move's confirmation.</summary>
    async void MoveOrCopy(bool move)
    {
        if (Picked is not { } item || _browser is null) return;
        // Starts at the folder being shown.
        var folder = CloudPage.Field("To folder (empty is the top)", _browser.Path);
        string? to = null;
        var kept = false;
        // to is set by every check. When the form is kept, the last check found it non-null, which
        // the move below relies on.
        if (await CloudPage.Form(XamlRoot, (move ? "Move " : "Copy ") + item.Name, folder, move ? "Move" : "Copy",
                () => Task.FromResult((to = CloudBrowser.NormalizeFolder(folder.Text)) is null ? "Each part of the folder has to be a name." : null))
            && await Browse(async (b, ct) =>
            {
                kept = Kept(await (move ? b.MoveAsync(item, to!, OverwriteMode.Fail, true, ct) : b.CopyAsync(item, to!, OverwriteMode.Fail, ct)));
                await b.RefreshAsync(ct);
            }))
            Status.Text = kept ? $"Copied to /{to}, but {item.Name} couldn't be deleted here: it is still there."
                : (move ? "Moved to /" : "Copied to /") + to;
    }

    /// <summary>A move whose source could not be deleted comes back as "copied", not as an error.</summary>
    static bool Kept(OperationReceipt receipt) => receipt.State == "copied";

    async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Picked is not { } item) return;
        var folder = item.Kind == CloudItemKind.Folder;
        // Filled with the count DeleteAsync returns, for the status line.
        var removed = 0;
        // A folder asks a second time, for everything under it.
        if (await CloudPage.Ask(XamlRoot, $"Delete {item.Name}?", "The cloud has no Recycle Bin: it can't be put back.", "Delete")
            && (!folder || await CloudPage.Ask(XamlRoot, $"Delete everything in {item.Name}?", "Every file under this folder goes too.", "Delete all"))
            && await Browse(async (b, ct) => { removed = await b.DeleteAsync(item, true, folder, ct); await b.RefreshAsync(ct); }))
            Status.Text = $"Deleted {removed:N0} item{(removed == 1 ? "" : "s")}.";
    }
}
