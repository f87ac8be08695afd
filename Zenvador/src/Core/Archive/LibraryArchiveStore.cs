using System.Security.Cryptography;
using Norvavan.Cloud;

namespace Zenvador.Core.Archive;

/// <summary>
/// `IArchiveStore` over a norvavan cloud store, confined to a library's cloud root.
/// The cloud root is the library's own prefix; every key is resolved beneath it.
/// </summary>
public sealed class LibraryArchiveStore : IArchiveStore
{
    private readonly ICloudStore cloud;
    private readonly string root;

    public LibraryArchiveStore(ICloudStore cloud, string root)
    {
        this.cloud = cloud;
        this.root = root;
    }

    public async Task<string> PutFile(string key, string file, string sha256Hex,
        string contentType, IDictionary<string, string> meta,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        await using var source = File.OpenRead(file);
        // An existing object at the key is replaced. The hash, content type and metadata are not
        // passed on to the cloud store, whose upload takes none; Head hashes the stored bytes instead.
        var receipt = await cloud.UploadAsync(root, key, progress is null ? source : new ProgressStream(source, progress),
            new OperationOptions(Overwrite: OverwriteMode.Replace), ct);
        // An empty ETag is returned when the receipt holds no items or the first item has none.
        return receipt.Items.FirstOrDefault()?.ETag ?? "";
    }

    public async Task PutBytes(string key, byte[] body, string contentType, CancellationToken ct = default)
    {
        using var s = new MemoryStream(body, writable: false);
        await cloud.UploadAsync(root, key, s, new OperationOptions(Overwrite: OverwriteMode.Replace), ct);
    }

    public async Task<S3Head?> Head(string key, CancellationToken ct = default)
    {
        try
        {
            var item = await cloud.StatAsync(root, key, ct);
            // A missing size becomes -1, so callers can tell an unknown size apart from an empty
            // object. A store that keeps no metadata gets its SHA-256 from the stored bytes, streamed.
            if (item.Metadata is null)
            {
                using var sha = SHA256.Create();
                await using (var hashing = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
                    await cloud.DownloadAsync(root, key, hashing, cancellationToken: ct);
                return new S3Head(item.Size ?? -1, item.ETag ?? "", new Dictionary<string, string> { ["sha256"] = SigV4.Hex(sha.Hash!) });
            }
            return new S3Head(item.Size ?? -1, item.ETag ?? "", item.Metadata);
        }
        catch (CloudException e) when (e.Code == CloudErrorCode.NotFound)
        {
            return null;
        }
    }

    // Small-object form kept for the few callers that want bytes in a buffer.
    public async Task<byte[]?> GetBytes(string key, CancellationToken ct = default)
    {
        try
        {
            using var s = new MemoryStream();
            await cloud.DownloadAsync(root, key, s, cancellationToken: ct);
            return s.ToArray();
        }
        catch (CloudException e) when (e.Code == CloudErrorCode.NotFound)
        {
            return null;
        }
    }

    // The prefixed pulls stream into a sibling `.part` and move into place on success, so an
    // interrupted pull leaves no truncated file behind — and never one materialized whole in RAM.
    public async Task GetFile(string key, string file, CancellationToken ct = default)
    {
        var part = file + ".part";
        // The `!` assumes `file` has a directory part; a bare root path would give null here.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using (var s = File.Create(part))
            await cloud.DownloadAsync(root, key, s, cancellationToken: ct);
        // The move replaces an existing file only after the whole body has arrived. If the
        // download throws, the `.part` stays behind and the target is left untouched.
        File.Move(part, file, overwrite: true);
    }

    public async Task<(List<(string Key, long Size)> Keys, string? Next)> List(
        string prefix, string? next = null, CancellationToken ct = default)
    {
        // norvavan's non-recursive listing yields one level: folders and files inline. Walk the
        // whole prefix by descending into the folders, so the caller sees every object under it.
        var items = new List<(string, long)>();
        // Folders go on a stack, so the walk is depth-first and the order of the returned items
        // follows the listing order within each folder, not one global key order.
        var folders = new Stack<string>();
        folders.Push(prefix);
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            string? token = null;
            do
            {
                var page = await cloud.ListAsync(root, folder, token, new OperationOptions(), ct);
                foreach (var cloudItem in page.Items)
                {
                    // A file without a size is counted as 0 bytes.
                    if (cloudItem.Kind == CloudItemKind.Folder) folders.Push(cloudItem.Path);
                    else items.Add((cloudItem.Path, cloudItem.Size ?? 0));
                }
                // A null token ends this folder; each folder starts again with a null token so no
                // paging state carries across folders.
                token = page.NextToken;
            } while (token is not null);
        }
        // The caller's `next` is never read; one call always returns the whole prefix.
        return (items, null);   // fully expanded — there is no remaining page to ask for
    }

    public async Task Delete(string key, CancellationToken ct = default)
    {
        try
        {
            await cloud.DeleteAsync(root, key, new OperationOptions(Destructive: true), ct);
        }
        catch (CloudException e) when (e.Code == CloudErrorCode.NotFound)
        {
            // Deleting an absent object is a no-op, matching the S3 semantics this stands in for.
        }
    }
}
