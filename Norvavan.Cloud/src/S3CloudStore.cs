/*
 * Adapts an Amazon S3 client to ICloudStore, treating each bucket as a root and "/"-delimited key
 * prefixes as folders. Every SDK call goes through Safe, which turns cancellation, S3 errors and
 * unreachable endpoints into CloudException codes that callers can filter on. StatAsync is the
 * hub: it falls back to a one-key listing to recognise folders, Target and FreeName use it to
 * choose the key a write lands on, and uploads and copies call it again afterwards to fill their
 * receipts. Move and delete refuse to run unless the options set Destructive.
 */
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace Norvavan.Cloud;

public sealed class S3CloudStore : ICloudStore, IDisposable
{
    /// <summary>
    /// A seekable stream of 16 MiB or more is sent as a multipart upload in 8 MiB parts, so a 20
    /// MiB stream goes up as parts of 8, 8 and 4 MiB.
    /// </summary>
    const long MultipartThreshold = 16 * 1024 * 1024, PartSize = 8 * 1024 * 1024;
    /// <summary>
    /// TestConnectionAsync returns this same set whatever the configuration.
    /// </summary>
    static readonly IReadOnlySet<string> caps = new HashSet<string> { "list", "stat", "search", "upload", "multipart_upload", "download", "range_download", "copy", "move", "rename", "delete" };
    readonly S3ConnectionConfig config;
    readonly IAmazonS3 s3;

    public S3CloudStore(S3ConnectionConfig config, CredentialResolver credentials) : this(config, Build(config, credentials)) { }
    /// <summary>
    /// Both constructors validate the config; the public one validates a second time inside Build
    /// before resolving credentials.
    /// </summary>
    internal S3CloudStore(S3ConnectionConfig config, IAmazonS3 client) { config.Validate(); this.config = config; s3 = client; }

    static IAmazonS3 Build(S3ConnectionConfig c, CredentialResolver resolver)
    {
        c.Validate();
        // A constructor cannot await, so the resolver is waited on synchronously and gets no
        // cancellation token.
        var cred = resolver(c.CredentialReference, c.SessionTokenReference, default).AsTask().GetAwaiter().GetResult();
        AWSCredentials aws = cred.SessionToken is null ? new BasicAWSCredentials(cred.AccessKeyId, cred.SecretAccessKey) : new SessionAWSCredentials(cred.AccessKeyId, cred.SecretAccessKey, cred.SessionToken);
        // The trailing slash is trimmed from the endpoint, and the signing region falls back to
        // Region when SigningRegion is null.
        var config = new AmazonS3Config { ServiceURL = c.Endpoint.ToString().TrimEnd('/'), ForcePathStyle = c.Addressing != S3Addressing.Virtual, AuthenticationRegion = c.SigningRegion ?? c.Region };
        return new AmazonS3Client(aws, config);
    }
    public void Dispose() => s3.Dispose();

    /// <summary>
    /// Takes the last segment after dropping a trailing slash: "a/b/" gives "b" and "a/c.txt" gives
    /// "c.txt".
    /// </summary>
    static string Name(string p) => p.TrimEnd('/').Split('/').LastOrDefault() ?? "";
    /// <summary>
    /// The quotes S3 puts around ETags are stripped so the value compares as plain text.
    /// </summary>
    static CloudItem Item(string root, Amazon.S3.Model.S3Object x) => new(root, x.Key, Name(x.Key), CloudItemKind.File, x.Size, x.LastModified, x.ETag?.Trim('"'), null, null, null);
    static CloudItem Folder(string root, string p) => new(root, p, Name(p), CloudItemKind.Folder, null, null, null, null, null, null);
    /// <summary>
    /// The byte order differs from UTF-16 ordinal order for characters outside the BMP: U+1F600 is
    /// stored as surrogates from 0xD83D and sorts before U+FF21 in UTF-16, but its UTF-8 lead byte
    /// 0xF0 sorts after 0xEF.
    /// </summary>
    static int CompareUtf8(CloudItem a, CloudItem b) => Encoding.UTF8.GetBytes(a.Path).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b.Path));

    /// <summary>
    /// Other exception types pass through unwrapped.
    /// </summary>
    async Task<T> Safe<T>(Func<Task<T>> call) { try { return await call().ConfigureAwait(false); } catch (OperationCanceledException e) { throw new CloudException(CloudErrorCode.Cancelled, "Operation cancelled.", null, null, e); } catch (AmazonS3Exception e) { throw Normalize(e); } catch (HttpRequestException e) { throw new CloudException(CloudErrorCode.Network, "S3 endpoint could not be reached.", null, null, e); } }
    /// <summary>
    /// The HTTP status decides first, and the S3 error code only when the status is unmapped, so a
    /// 503 carrying "SlowDown" becomes Throttled; the error code and request ID travel on the
    /// exception.
    /// </summary>
    static CloudException Normalize(AmazonS3Exception e) => new(e.StatusCode switch { System.Net.HttpStatusCode.Unauthorized => CloudErrorCode.Authentication, System.Net.HttpStatusCode.Forbidden => CloudErrorCode.Permission, System.Net.HttpStatusCode.NotFound => CloudErrorCode.NotFound, System.Net.HttpStatusCode.Conflict => CloudErrorCode.Conflict, System.Net.HttpStatusCode.TooManyRequests => CloudErrorCode.Throttled, _ => e.ErrorCode switch { "NoSuchKey" or "NoSuchBucket" => CloudErrorCode.NotFound, "AccessDenied" => CloudErrorCode.Permission, "InvalidAccessKeyId" or "SignatureDoesNotMatch" => CloudErrorCode.Authentication, "SlowDown" => CloudErrorCode.Throttled, _ => CloudErrorCode.ProviderError } }, $"S3 request failed ({e.StatusCode}).", e.ErrorCode, e.RequestId, e);

    /// <summary>
    /// With a fixed Root, a one-key listing of that bucket proves access; otherwise listing buckets
    /// does, and any failure surfaces as CloudException.
    /// </summary>
    public async Task<CloudCapabilities> TestConnectionAsync(CancellationToken ct = default) { if (config.Root is {} r) await ListAsync(r, "", null, new OperationOptions(1), ct); else await ListRootsAsync(ct); return new CloudCapabilities(caps); }
    /// <summary>
    /// A configured Root is returned without calling S3; otherwise each bucket becomes a folder
    /// item with an empty path named after the bucket.
    /// </summary>
    public async Task<IReadOnlyList<CloudItem>> ListRootsAsync(CancellationToken ct = default) => config.Root is {} r ? new[] { Folder(r, "") with { Name = r } } : (await Safe(() => s3.ListBucketsAsync(ct))).Buckets.Select(b => Folder(b.BucketName, "") with { Name = b.BucketName }).ToArray();
    public async Task<CloudPage> ListAsync(string root, string path = "", string? token = null, OperationOptions? o = null, CancellationToken ct = default)
    {
        o ??= new OperationOptions();
        // "docs" becomes "docs/" so sibling keys such as "docs2" are not matched; an empty path
        // lists the bucket's top level.
        var prefix = path is { Length: > 0 } && !path.EndsWith('/') ? path + "/" : path;
        // The "/" delimiter folds deeper keys into CommonPrefixes, and the page size is clamped to
        // the 1–1000 S3 allows, so 0 asks for 1.
        var r = await Safe(() => s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = root, Prefix = prefix, Delimiter = "/", ContinuationToken = token, MaxKeys = Math.Clamp(o.PageSize, 1, 1000) }, ct));
        // Folder items keep the trailing slash of their prefix in Path.
        var items = r.S3Objects.Select(x => Item(root, x)).Concat(r.CommonPrefixes.Select(p => Folder(root, p))).ToList();
        items.Sort(static (a, b) => CompareUtf8(a, b)); // UTF-8 bytes, not UTF-16
        return new CloudPage(items, r.IsTruncated ? r.NextContinuationToken : null);
    }
    public async Task<CloudItem> StatAsync(string root, string path, CancellationToken ct = default)
    {
        // A HEAD on the exact key answers for files.
        try { var m = await Safe(() => s3.GetObjectMetadataAsync(new Amazon.S3.Model.GetObjectMetadataRequest { BucketName = root, Key = path }, ct)); return new CloudItem(root, path, Name(path), CloudItemKind.File, m.ContentLength, m.LastModified, m.ETag?.Trim('"'), m.VersionId, m.Headers.ContentType, null); }
        catch (CloudException e) when (e.Code == CloudErrorCode.NotFound) { var p = path.EndsWith('/') ? path : path + "/"; if ((await ListAsync(root, p, null, new OperationOptions(1), ct)).Items.Count > 0) return Folder(root, p); throw; }
    }

    public async Task<SearchResult> SearchAsync(string root, string under, string query, OperationOptions? o = null, CancellationToken ct = default)
    {
        // The query is Unicode-normalized and upper-cased, and names get the same treatment, so
        // "report" matches "Q1-Report.pdf" but "resume" does not match "Résumé".
        o ??= new OperationOptions(); var found = new List<CloudItem>(); string? token = null; var q = query.Normalize().ToUpperInvariant();
        do
        {
            ct.ThrowIfCancellationRequested();
            // No delimiter here, so every key at any depth under the prefix is scanned, page by
            // page; a folder without its trailing slash gets one, as in ListAsync.
            var r = await Safe(() => s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = root, Prefix = under is { Length: > 0 } && !under.EndsWith('/') ? under + "/" : under, ContinuationToken = token, MaxKeys = Math.Clamp(o.PageSize, 1, 1000) }, ct));
            foreach (var x in r.S3Objects)
                if (Name(x.Key).Normalize().ToUpperInvariant().Contains(q, StringComparison.Ordinal))
                {
                    // The limit is checked before adding, so the first match beyond Limit returns
                    // truncated results; this early return skips the sort, leaving items in
                    // listing order, and a Limit of 0 returns an empty truncated result on the
                    // first match.
                    if (found.Count >= o.Limit) return new SearchResult(found, true);
                    found.Add(Item(root, x));
                }
            token = r.IsTruncated ? r.NextContinuationToken : null;
        } while (token is not null);
        // Sorted like ListAsync so both calls return items in the same order.
        found.Sort(static (a, b) => CompareUtf8(a, b));
        return new SearchResult(found, false);
    }
    public async Task DownloadAsync(string root, string path, Stream destination, OperationOptions? o = null, CancellationToken ct = default)
    {
        // Disposing the response also closes the S3 response stream.
        using var r = await Safe(() => s3.GetObjectAsync(new Amazon.S3.Model.GetObjectRequest { BucketName = root, Key = path }, ct));
        // The size check uses Content-Length before any bytes are copied; a null MaxBytes means no
        // limit.
        if (o?.MaxBytes is { } max && r.ContentLength > max) throw new CloudException(CloudErrorCode.Quota, "Object exceeds max_bytes.");
        await r.ResponseStream.CopyToAsync(destination, ct);
    }

    /// <summary>
    /// Returns the path itself when it is free; otherwise counts up "stem (1).ext", "stem (2).ext"
    /// until a stat reports NotFound.
    /// </summary>
    async Task<string> FreeName(string root, string path, CancellationToken ct)
    {
        try { await StatAsync(root, path, ct); } catch (CloudException e) when (e.Code == CloudErrorCode.NotFound) { return path; }
        var dir = path.Contains('/') ? path[..(path.LastIndexOf('/') + 1)] : "";
        var file = path.Contains('/') ? path[(path.LastIndexOf('/') + 1)..] : path;
        // Only the last dot splits the extension: "a/report.tar.gz" tries "a/report.tar (1).gz",
        // and a leading dot is not an extension, so ".env" tries ".env (1)".
        var dot = file.LastIndexOf('.');
        var stem = dot > 0 ? file[..dot] : file;
        var ext = dot > 0 ? file[dot..] : "";
        for (int i = 1; ; i++)
        {
            var p = $"{dir}{stem} ({i}){ext}";
            try { await StatAsync(root, p, ct); } catch (CloudException e) when (e.Code == CloudErrorCode.NotFound) { return p; }
        }
    }
    async Task<string> Target(string root, string path, OverwriteMode mode, CancellationToken ct)
    {
        // The Conflict thrown here escapes, because the catch filter only takes NotFound.
        try { await StatAsync(root, path, ct); if (mode == OverwriteMode.Fail) throw new CloudException(CloudErrorCode.Conflict, "Target exists."); if (mode == OverwriteMode.Rename) return await FreeName(root, path, ct); return path; }
        catch (CloudException e) when (e.Code == CloudErrorCode.NotFound) { return path; }
    }
    public async Task<OperationReceipt> UploadAsync(string root, string path, Stream content, OperationOptions? o = null, CancellationToken ct = default)
    {
        o ??= new(); var target = await Target(root, path, o.Overwrite, ct);
        // A stream that cannot seek has no known length, so it always goes as a single PUT;
        // AutoCloseStream false leaves the caller's stream open.
        if (!content.CanSeek || content.Length < MultipartThreshold)
        {
            var r = await Safe(() => s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = root, Key = target, InputStream = content, AutoCloseStream = false }, ct));
            // Stat after the write so the receipt carries stored size, ETag and version rather
            // than request values.
            var info = await StatAsync(root, target, ct);
            return new OperationReceipt("upload", "completed", new[] { info }, r.ResponseMetadata?.RequestId);
        }
        var init = await Safe(() => s3.InitiateMultipartUploadAsync(new Amazon.S3.Model.InitiateMultipartUploadRequest { BucketName = root, Key = target }, ct));
        var parts = new List<Amazon.S3.Model.PartETag>();
        try
        {
            int n = 1;
            // Parts start from the stream's current position, so an already advanced stream
            // uploads only its remainder; part numbers start at 1.
            while (content.Position < content.Length)
            {
                ct.ThrowIfCancellationRequested();
                long size = Math.Min(PartSize, content.Length - content.Position);
                // Each part reads its size from the shared stream, and the advancing Position is
                // what ends the loop.
                var part = await Safe(() => s3.UploadPartAsync(new Amazon.S3.Model.UploadPartRequest { BucketName = root, Key = target, UploadId = init.UploadId, PartNumber = n, PartSize = size, InputStream = content }, ct));
                parts.Add(new Amazon.S3.Model.PartETag(n, part.ETag)); n++;
            }
            var done = await Safe(() => s3.CompleteMultipartUploadAsync(new Amazon.S3.Model.CompleteMultipartUploadRequest { BucketName = root, Key = target, UploadId = init.UploadId, PartETags = parts }, ct));
            var info = await StatAsync(root, target, ct);
            return new OperationReceipt("upload", "completed", new[] { info }, done.ResponseMetadata?.RequestId);
        }
        catch { await s3.AbortMultipartUploadAsync(new Amazon.S3.Model.AbortMultipartUploadRequest { BucketName = root, Key = target, UploadId = init.UploadId }, CancellationToken.None); throw; }
    }

    public async Task<OperationReceipt> CopyAsync(string root, string path, string to, OperationOptions? o = null, CancellationToken ct = default)
    {
        // Stat the source first so a missing source fails with NotFound before the destination is
        // resolved; source and destination share one bucket.
        o ??= new(); await StatAsync(root, path, ct); var target = await Target(root, to, o.Overwrite, ct);
        var r = await Safe(() => s3.CopyObjectAsync(new Amazon.S3.Model.CopyObjectRequest { SourceBucket = root, SourceKey = path, DestinationBucket = root, DestinationKey = target }, ct));
        var info = await StatAsync(root, target, ct);
        return new OperationReceipt("copy", "completed", new[] { info }, r.ResponseMetadata?.RequestId);
    }
    public async Task<OperationReceipt> MoveAsync(string root, string path, string to, OperationOptions? o = null, CancellationToken ct = default)
    {
        o ??= new(); if (!o.Destructive) throw new CloudException(CloudErrorCode.ConfirmationRequired, "Move deletes the source.");
        // The same options go to the copy, so the overwrite mode governs the destination.
        var copied = await CopyAsync(root, path, to, o, ct);
        // A failed delete does not throw: the receipt reports "copied" so the caller knows the
        // source remains.
        try { await Safe(() => s3.DeleteObjectAsync(root, path, ct)); return new OperationReceipt("move", "source_deleted", copied.Items, copied.RequestId); }
        catch (CloudException) { return new OperationReceipt("move", "copied", copied.Items, copied.RequestId); }
    }
    public async Task<OperationReceipt> DeleteAsync(string root, string path, OperationOptions? o = null, CancellationToken ct = default)
    {
        o ??= new(); if (!o.Destructive) throw new CloudException(CloudErrorCode.ConfirmationRequired, "Delete needs destructive=true.");
        // The stat decides between deleting a single object and deleting everything under a folder
        // prefix.
        var st = await StatAsync(root, path, ct);
        if (st.Kind == CloudItemKind.Folder)
        {
            // Without Recursive a folder is refused rather than emptied.
            if (!o.Recursive) throw new CloudException(CloudErrorCode.Conflict, "Folder has contents.");
            var keys = new List<string>(); string? token = null;
            // All keys under the prefix, at any depth, are collected before any delete; at the
            // default 1000 keys per page, 2,500 keys take 3 list calls and then 2,500 single
            // deletes.
            do { var r = await Safe(() => s3.ListObjectsV2Async(new Amazon.S3.Model.ListObjectsV2Request { BucketName = root, Prefix = st.Path, ContinuationToken = token }, ct)); keys.AddRange(r.S3Objects.Select(x => x.Key)); token = r.IsTruncated ? r.NextContinuationToken : null; } while (token is not null);
            foreach (var k in keys) await Safe(() => s3.DeleteObjectAsync(root, k, ct));
            // Folder receipts list just the deleted keys, with no sizes and no request ID.
            return new OperationReceipt("delete", "completed", keys.Select(k => new CloudItem(root, k, Name(k), CloudItemKind.File, null, null, null, null, null, null)).ToArray());
        }
        // A single object delete returns the metadata read by the stat above.
        var d = await Safe(() => s3.DeleteObjectAsync(root, path, ct));
        return new OperationReceipt("delete", "completed", new[] { st }, d.ResponseMetadata?.RequestId);
    }
}
