using Norvavan.Cloud;

namespace Zenvador.Core.Cloud;

/// <summary>
/// Zenvador's view of a bucket: one page of a folder, the next page, a search, and the few things that can be done to what
/// came back. A cursor belongs to the listing that issued it, so asking for more re-asks the folder on screen.
/// </summary>
public sealed class CloudBrowser(ICloudStore store, string root)
{
    /// <summary>
    /// Both limits cap one request's items; search may stop early and sets Truncated.
    /// </summary>
    public const int PageSize = 200;
    public const int SearchLimit = 200;

    public ICloudStore Store { get; } = store;
    public string Root { get; } = root;

    /// <summary>The folder on screen, with a trailing slash. Empty is the top.</summary>
    public string Path { get; private set; } = "";

    /// <summary>What is on screen. When a search is showing, this is its result.</summary>
    public List<CloudItem> Items { get; } = [];

    /// <summary>Null when the listing has nothing more.</summary>
    public string? NextToken { get; private set; }

    public bool HasMore => NextToken is not null;

    /// <summary>The search that is showing, or null when the folder is. A new search clears it.</summary>
    public string? Query { get; private set; }

    /// <summary>Whether the search stopped early.</summary>
    public bool Truncated { get; private set; }

    /// <summary>The folder above, as the breadcrumb arrow goes there.</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var cut = trimmed.LastIndexOf('/');
        // E.g. "a/b/" gives "a/", and "a/" gives "", the top.
        return cut < 0 ? "" : trimmed[..(cut + 1)];
    }

    /// <summary>
    /// Where a file goes when it is dropped on a folder. Empty is the bucket root and already ends in the slash, so the folder is
    /// not added twice.
    /// </summary>
    public static string Join(string folder, string name) =>
        (folder.Length == 0 || folder.EndsWith('/') ? folder : folder + "/") + name;

    /// <summary>Whether a typed name is one an S3 key can hold as a single name.</summary>
    public static bool ValidName(string name) =>
        name.Length is > 0 and <= 255 && name is not ("." or "..") && !name.Contains('/')
        && !name.Contains('\\') && !name.Any(char.IsControl);

    /// <summary>The typed folder as a listing prefix, or null when any part of it is not a name.</summary>
    public static string? NormalizeFolder(string folder)
    {
        // Backslashes become slashes and outer slashes go, so " \\a\\b/ " gives "a/b/".
        var clean = folder.Trim().Replace('\\', '/').Trim('/');
        if (clean.Length == 0) return "";
        return !clean.Split('/').All(ValidName) ? null : clean + "/";
    }

    /// <summary>Shows a folder from its first page. A search in progress is given up, because its cursor would not be mixed in.</summary>
    public async Task OpenAsync(string path, CancellationToken ct)
    {
        // State changes only after the listing returns, so a failed open leaves the old folder on
        // screen.
        var page = await Store.ListAsync(Root, path, null, new OperationOptions(PageSize), ct);
        Path = path;
        Query = null;
        Truncated = false;
        Items.Clear();
        Items.AddRange(page.Items);
        NextToken = page.NextToken;
    }

    /// <summary>Shows the folder again, to pick up what another program changed while the window was open.</summary>
    public Task RefreshAsync(CancellationToken ct) => Query is { } q ? SearchAsync(q, ct) : OpenAsync(Path, ct);

    public Task UpAsync(CancellationToken ct) => OpenAsync(Parent(Path), ct);

    /// <summary>Another page of the folder shown. Does nothing while a search is showing.</summary>
    public async Task LoadMoreAsync(CancellationToken ct)
    {
        // A cursor from a folder listing would not continue a search result, so more is refused
        // while searching.
        if (NextToken is null || Query is not null) return;
        var page = await Store.ListAsync(Root, Path, NextToken, new OperationOptions(PageSize), ct);
        Items.AddRange(page.Items);
        NextToken = page.NextToken;
    }

    /// <summary>Searches the folder for the name, up to SearchLimit.</summary>
    public async Task SearchAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        if (q.Length == 0)
        {
            await OpenAsync(Path, ct); // an empty search is no search
            return;
        }

        // The first option is passed as the per-request page, with SearchLimit as the total cap.
        var found = await Store.SearchAsync(Root, Path, q, new OperationOptions(1000, SearchLimit), ct);
        Query = q;
        Items.Clear();
        Items.AddRange(found.Items);
        // Search results have no cursor, so HasMore is false while they show.
        NextToken = null;
        Truncated = found.Truncated;
    }

    /// <summary>What the details panel wants when it is asked for the things a listing does not send.</summary>
    public Task<CloudItem> StatAsync(string path, CancellationToken ct) => Store.StatAsync(Root, path, ct);

    /// <summary>A folder's contents, at most one page, for its size.</summary>
    public async Task<(int Shown, bool More)> CountAsync(CloudItem folder, CancellationToken ct)
    {
        var page = await Store.ListAsync(Root, folder.Path, null, new OperationOptions(PageSize), ct);
        // More tells the view the count is a floor, e.g. "200+".
        return (page.Items.Count, page.NextToken is not null);
    }

    public async Task<CloudItem> UploadAsync(string file, OverwriteMode overwrite, CancellationToken ct)
    {
        // The key takes only the file's name, placed in the folder on screen.
        var key = Join(Path, System.IO.Path.GetFileName(file));
        await using var input = File.OpenRead(file);
        var receipt = await Store.UploadAsync(Root, key, input,
            new OperationOptions(Overwrite: overwrite), ct);
        // Falls back to a bare item when the store reports none, so callers always get one.
        return receipt.Items.FirstOrDefault()
               ?? new CloudItem(Root, key, System.IO.Path.GetFileName(file), CloudItemKind.File);
    }

    /// <summary>
    /// Downloads into a partial file that is moved over the real name only when everything arrived, so a cancelled or broken
    /// download leaves no half file of the right name.
    /// </summary>
    public async Task DownloadAsync(CloudItem item, string file, CancellationToken ct)
    {
        if (item.Kind == CloudItemKind.Folder)
            throw new CloudException(CloudErrorCode.Unsupported, "Folders download one file at a time.");
        var part = file + ".part";
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file))!);
        try
        {
            // The stream is closed before the move, or the partial file could not be renamed.
            await using (var output = File.Create(part))
                await Store.DownloadAsync(Root, item.Path, output, null, ct);
            // Replaces an existing file of that name only once the download completed.
            File.Move(part, file, true);
        }
        finally
        {
            if (File.Exists(part))
                try
                {
                    // Left behind on a failed delete rather than masking the original exception.
                    File.Delete(part);
                }
                catch (IOException)
                {
                }
        }
    }

    /// <summary>A new name in the same folder, done as a move, so it needs the same confirmation.</summary>
    public Task<OperationReceipt> RenameAsync(CloudItem item, string newName, OverwriteMode overwrite,
        bool confirmed,
        CancellationToken ct)
    {
        if (!ValidName(newName))
            throw new CloudException(CloudErrorCode.InvalidConfig, "Not a valid name.");
        // The new name stays in the item's own folder.
        return MoveToAsync(item, Join(Parent(item.Path), newName), overwrite, confirmed, ct);
    }

    public Task<OperationReceipt> MoveAsync(CloudItem item, string toFolder, OverwriteMode overwrite, bool confirmed,
        CancellationToken ct)
        => MoveToAsync(item, Join(toFolder, item.Name), overwrite, confirmed, ct);

    Task<OperationReceipt> MoveToAsync(CloudItem item, string to, OverwriteMode overwrite, bool confirmed,
        CancellationToken ct)
    {
        if (item.Kind == CloudItemKind.Folder)
            throw new CloudException(CloudErrorCode.Unsupported, "Folders move one file at a time.");
        if (!confirmed)
            throw new CloudException(CloudErrorCode.ConfirmationRequired, "Move deletes the source.");
        // Moving onto itself would delete the source after copying, so it is refused.
        if (to == item.Path)
            throw new CloudException(CloudErrorCode.Conflict, "Same place.");
        // Destructive is set only after the caller's confirmation was checked above.
        return Store.MoveAsync(Root, item.Path, to,
            new OperationOptions(Overwrite: overwrite, Destructive: true), ct);
    }

    /// <summary>Onto the thing it is copied from is refused unless the replace is asked for, so nothing is copied onto its own body.</summary>
    public Task<OperationReceipt> CopyAsync(CloudItem item, string toFolder, OverwriteMode overwrite,
        CancellationToken ct)
    {
        if (item.Kind == CloudItemKind.Folder)
            throw new CloudException(CloudErrorCode.Unsupported, "Folders copy one file at a time.");
        var to = Join(toFolder, item.Name);
        // Replace is allowed to reach the store, which then decides what copying onto itself does.
        if (to == item.Path && overwrite != OverwriteMode.Replace)
            throw new CloudException(CloudErrorCode.Conflict, "Same place.");
        return Store.CopyAsync(Root, item.Path, to, new OperationOptions(Overwrite: overwrite),
            ct);
    }

    /// <summary>
    /// Gated behind Destructive. A folder also needs the recursive opt in.
    /// Returns how many objects were removed.
    /// </summary>
    public async Task<int> DeleteAsync(CloudItem item, bool confirmed, bool recursiveConfirmed, CancellationToken ct)
    {
        if (!confirmed)
            throw new CloudException(CloudErrorCode.ConfirmationRequired, "Delete needs a confirmation.");
        // Only folders delete recursively; a file never gets Recursive set.
        var recursive = item.Kind == CloudItemKind.Folder;
        if (recursive && !recursiveConfirmed)
            throw new CloudException(CloudErrorCode.ConfirmationRequired,
                "Deleting a folder needs a second confirmation.");
        var receipt = await Store.DeleteAsync(Root, item.Path,
            new OperationOptions(Destructive: true, Recursive: recursive), ct);
        // The count is the items the store reports removed; zero is possible.
        return receipt.Items.Count;
    }
}
