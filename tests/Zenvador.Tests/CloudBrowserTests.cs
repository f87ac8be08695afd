/*
 * Tests CloudBrowser, a folder view over one bucket of an ICloudStore. It pages listings,
 * searches, walks up, and runs upload, download, rename, move, copy and delete with confirmation
 * flags. Each test starts from a MemoryCloudStore holding four keys, each containing its own key
 * text, plus a new temp directory for local files. Store calls fail with CloudException, and Fails
 * returns its code so each refusal is checked by kind.
 */
using System.Text;
using Norvavan.Cloud;
using Zenvador.Core.Cloud;

namespace Zenvador.Tests;

public sealed class CloudBrowserTests : IDisposable
{
    readonly MemoryCloudStore _store = new("b");
    readonly CloudBrowser _browser;
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zv-browser-" + Guid.NewGuid().ToString("N"));

    public CloudBrowserTests()
    {
        Directory.CreateDirectory(_dir);
        // The keys form folder f, holding a.txt and a subfolder g with b.txt and c.txt, plus
        // top.txt at the root.
        _store.Reset(new[] { "f/a.txt", "f/g/b.txt", "f/g/c.txt", "top.txt" }.Select(k => (k, Encoding.UTF8.GetBytes(k))));
        _browser = new CloudBrowser(_store, "b");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    static async Task<CloudErrorCode> Fails(Func<Task> call) => (await Assert.ThrowsAsync<CloudException>(call)).Code;

    /// <summary>
    /// StatAsync accepts a folder path without a trailing slash, as Item("f/g") shows below.
    /// </summary>
    Task<CloudItem> Item(string path) => _browser.StatAsync(path, default);

    /// <summary>
    /// Replaces the store with count files x000, x001, … in f, plus other.md, so f lists count + 1
    /// entries; other.md sorts ahead of the x files.
    /// </summary>
    void Many(int count) => _store.Reset(Enumerable.Range(0, count).Select(i => ($"f/x{i:D3}.txt", new byte[1]))
        .Append(("f/other.md", new byte[1])));

    [Fact]
    public async Task OpenShowsOnePageAndLoadMoreTheRest()
    {
        Many(CloudBrowser.PageSize);
        await _browser.OpenAsync("f/", default);
        // Folder f holds PageSize + 1 entries, so the first page is full and HasMore is set.
        // Because the last item after LoadMore is x199, PageSize is 200.
        Assert.Equal((CloudBrowser.PageSize, true), (_browser.Items.Count, _browser.HasMore));
        await _browser.LoadMoreAsync(default);
        Assert.Equal((CloudBrowser.PageSize + 1, false), (_browser.Items.Count, _browser.HasMore));
        Assert.Equal("f/x199.txt", _browser.Items[^1].Path);
    }

    [Fact]
    public async Task SearchReplacesTheFolderUntilAnEmptySearch()
    {
        Many(CloudBrowser.SearchLimit + 1);
        await _browser.OpenAsync("f/", default);
        await _browser.SearchAsync(" X ", default);
        // The query is trimmed. With SearchLimit + 1 matching names the result stops at
        // SearchLimit, is marked Truncated, and offers no further page.
        Assert.Equal(("X", true, CloudBrowser.SearchLimit, false), (_browser.Query, _browser.Truncated, _browser.Items.Count, _browser.HasMore));
        await _browser.LoadMoreAsync(default);
        // LoadMore adds nothing while a search result is shown.
        Assert.Equal(CloudBrowser.SearchLimit, _browser.Items.Count);
        await _browser.SearchAsync("other", default);
        Assert.Equal(("f/other.md", false), (Assert.Single(_browser.Items).Path, _browser.Truncated));
        // A blank search clears Query and returns to the folder's first page.
        await _browser.SearchAsync("  ", default);
        Assert.Equal((null, CloudBrowser.PageSize, true), (_browser.Query, _browser.Items.Count, _browser.HasMore));
    }

    [Fact]
    public async Task UpGoesToTheParentFolder()
    {
        await _browser.OpenAsync("f/g/", default);
        await _browser.UpAsync(default);
        // Going up from f/g/ shows f/, listing its file before its subfolder.
        Assert.Equal("f/ f/a.txt f/g/", string.Join(' ', _browser.Items.Select(i => i.Path).Prepend(_browser.Path)));
        await _browser.UpAsync(default);
        // At the root Path is empty, hence the leading space in the joined string.
        Assert.Equal(" f/ top.txt", string.Join(' ', _browser.Items.Select(i => i.Path).Prepend(_browser.Path)));
    }

    [Fact]
    public async Task UploadPutsTheFileInTheFolderShown()
    {
        var file = Path.Combine(_dir, "up.txt");
        File.WriteAllText(file, "one");
        await _browser.OpenAsync("f/g/", default);
        // The upload is keyed under the shown folder. A second upload in Fail mode is a Conflict,
        // and Rename mode adds a counter before the extension.
        Assert.Equal("f/g/up.txt", (await _browser.UploadAsync(file, OverwriteMode.Fail, default)).Path);
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => _browser.UploadAsync(file, OverwriteMode.Fail, default)));
        Assert.Equal("f/g/up (1).txt", (await _browser.UploadAsync(file, OverwriteMode.Rename, default)).Path);
    }

    [Fact]
    public async Task DownloadLeavesNoHalfFileOnFailure()
    {
        var a = await Item("f/a.txt");
        var file = Path.Combine(_dir, "sub", "a.txt");
        // The local folder sub does not exist yet, so the download must create it.
        await _browser.DownloadAsync(a, file, default);
        Assert.Equal("f/a.txt", File.ReadAllText(file));
        // With the store emptied, both downloads fail as NotFound.
        _store.Reset([]);
        var fresh = Path.Combine(_dir, "fresh.txt");
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => _browser.DownloadAsync(a, file, default)));
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => _browser.DownloadAsync(a, fresh, default)));
        // The existing file keeps its old content, and neither a .part file nor the new target is
        // left behind.
        Assert.Equal(("f/a.txt", false, false, false),
            (File.ReadAllText(file), File.Exists(file + ".part"), File.Exists(fresh), File.Exists(fresh + ".part")));
        var folder = new CloudItem("b", "f/", "f", CloudItemKind.Folder);
        // Folders cannot be downloaded.
        Assert.Equal(CloudErrorCode.Unsupported, await Fails(() => _browser.DownloadAsync(folder, fresh, default)));
    }

    [Fact]
    public async Task RenameIsAConfirmedMoveWithinTheFolder()
    {
        var a = await Item("f/a.txt");
        // Rename refuses a new name containing a slash as InvalidConfig, and refuses without
        // confirmation. Renaming onto its own key is a Conflict even in Replace mode.
        Assert.Equal(CloudErrorCode.InvalidConfig, await Fails(() => _browser.RenameAsync(a, "x/y", OverwriteMode.Fail, true, default)));
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _browser.RenameAsync(a, "n.txt", OverwriteMode.Fail, false, default)));
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => _browser.RenameAsync(a, "a.txt", OverwriteMode.Replace, true, default)));
        await _browser.RenameAsync(a, "n.txt", OverwriteMode.Fail, true, default);
        // Dump lists every key in sorted order, so the renamed file appears as f/n.txt.
        Assert.Equal(["f/g/b.txt", "f/g/c.txt", "f/n.txt", "top.txt"], _store.Dump());
    }

    [Fact]
    public async Task MoveTakesAFileToAnotherFolder()
    {
        var a = await Item("f/a.txt");
        // Moving a folder is Unsupported, even when confirmed.
        Assert.Equal(CloudErrorCode.Unsupported, await Fails(async () => await _browser.MoveAsync(await Item("f/g"), "", OverwriteMode.Fail, true, default)));
        // A move without the confirm flag fails. A destination folder given without a trailing
        // slash is accepted.
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _browser.MoveAsync(a, "f/g", OverwriteMode.Fail, false, default)));
        await _browser.MoveAsync(a, "f/g", OverwriteMode.Fail, true, default);
        Assert.Equal(["f/g/a.txt", "f/g/b.txt", "f/g/c.txt", "top.txt"], _store.Dump());
    }

    [Fact]
    public async Task CopyRefusesItsOwnPlaceUnlessReplacing()
    {
        var a = await Item("f/a.txt");
        // Copying into the file's own folder is a Conflict even in Rename mode. With Replace,
        // copying f/a.txt into f succeeds and leaves one key.
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => _browser.CopyAsync(a, "f/", OverwriteMode.Rename, default)));
        await _browser.CopyAsync(a, "f", OverwriteMode.Replace, default);
        // The receipt's first item carries the copied file's name.
        Assert.Equal("top.txt", (await _browser.CopyAsync(await Item("top.txt"), "f/g/", OverwriteMode.Fail, default)).Items[0].Name);
        Assert.Equal(["f/a.txt", "f/g/b.txt", "f/g/c.txt", "f/g/top.txt", "top.txt"], _store.Dump());
    }

    [Fact]
    public async Task DeleteAsksOnceForAFileAndTwiceForAFolder()
    {
        var a = await Item("f/a.txt");
        var g = await Item("f/g");
        // The first flag confirms the delete, and the second is needed only for a folder. The
        // result is the number of keys deleted: 2 for g, 1 for a.txt.
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _browser.DeleteAsync(a, false, true, default)));
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _browser.DeleteAsync(g, true, false, default)));
        Assert.Equal(2, await _browser.DeleteAsync(g, true, true, default));
        Assert.Equal(1, await _browser.DeleteAsync(a, true, false, default));
        Assert.Equal(["top.txt"], _store.Dump());
    }
}
