/*
 * Keeps a single-root object store in memory as a map from slash-separated keys to byte arrays,
 * with folders never stored but derived from shared key prefixes. Listing, search and dump order
 * keys by their UTF-8 bytes, and listing pages with an opaque offset token. Writes go through
 * Target, which applies the overwrite mode before storing. Every operation except root listing and
 * connection testing first checks the root name and throws NotFound for any other.
 */
using System.Globalization;
using System.Text;

namespace Norvavan.Cloud;

public sealed class MemoryCloudStore : ICloudStore
{
	/// <summary>
	/// The fixed capability set is handed back by TestConnectionAsync.
	/// </summary>
	private static readonly IReadOnlySet<string> capabilities = new HashSet<string>(["list", "stat", "search", "upload", "download", "range_download", "copy", "move", "rename", "delete"]);

	private string root;

	private readonly Dictionary<string, byte[]> objects;

	public MemoryCloudStore(string root = "test-bucket")
	{
		this.root = root;
		objects = new Dictionary<string, byte[]>(StringComparer.Ordinal);
	}

	/// <summary>
	/// Compares keys byte by byte over their UTF-8 encodings, so order follows Unicode code points
	/// rather than culture rules or UTF-16 code units.
	/// </summary>
	private static int CompareUtf8(string a, string b)
	{
		return Encoding.UTF8.GetBytes(a).AsSpan().SequenceCompareTo(Encoding.UTF8.GetBytes(b));
	}

	/// <summary>
	/// Takes the last segment after trailing slashes are removed, so "a/b/" gives "b" and "x.txt"
	/// gives "x.txt".
	/// </summary>
	private static string Name(string p)
	{
		return p.TrimEnd('/').Split('/').LastOrDefault() ?? "";
	}

	/// <summary>
	/// Callers must pass an existing key, since the indexer throws for a missing one; the size is
	/// the stored byte length.
	/// </summary>
	private CloudItem Item(string p)
	{
		return new CloudItem(root, p, Name(p), CloudItemKind.File, objects[p].Length);
	}

	private static CloudItem Folder(string r, string p)
	{
		return new CloudItem(r, p, Name(p), CloudItemKind.Folder);
	}

	private void Root(string r)
	{
		if (r != root)
		{
			throw new CloudException(CloudErrorCode.NotFound, "Unknown root.");
		}
	}

	/// <summary>
	/// Replaces all contents with the seed, so a later duplicate path in the seed wins.
	/// </summary>
	public void Reset(IEnumerable<(string Path, byte[] Bytes)> seed)
	{
		objects.Clear();
		foreach (var (path, bytes) in seed)
		{
			objects[path] = bytes;
		}
	}

	public IReadOnlyList<string> Dump()
	{
		return objects.Keys.Order(Comparer<string>.Create(CompareUtf8)).ToArray();
	}

	public Task<CloudCapabilities> TestConnectionAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		return Task.FromResult(new CloudCapabilities(capabilities));
	}

	public Task<IReadOnlyList<CloudItem>> ListRootsAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		return Task.FromResult<IReadOnlyList<CloudItem>>([Folder(root, "") with { Name = root }]);
	}

	public Task<CloudPage> ListAsync(string r, string path = "", string token = null, OperationOptions o = null, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Root(r);
		o ??= new OperationOptions();
		// A non-empty path gets a trailing slash, so "docs" lists under "docs/"; the folder key
		// itself is skipped.
		var prefix = path.Length == 0 || path.EndsWith('/') ? path : path + "/";
		var children = new Dictionary<string, CloudItem>(StringComparer.Ordinal);
		foreach (var key in objects.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k != prefix))
		{
			var rest = key[prefix.Length..];
			int slash = rest.IndexOf('/');
			// Only one level is shown: under "docs/", "docs/c.txt" becomes a file item while
			// "docs/a/b.txt" collapses into folder "docs/a/", and the dictionary keeps one entry
			// per folder.
			string childPath = slash < 0 ? key : prefix + rest[..(slash + 1)];
			children[childPath] = slash < 0 ? Item(key) : Folder(root, childPath);
		}

		var items = children.Values.OrderBy(x => x.Path, Comparer<string>.Create(CompareUtf8)).ToArray();
		// The token is Base64 of "o:" plus the start offset; a page of 2 from offset 0 over 5
		// items yields the token for "o:2", and the last page yields null.
		int start = token == null ? 0 : int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':')[1], CultureInfo.InvariantCulture);
		var page = items.Skip(start).Take(Math.Max(1, o.PageSize)).ToArray();
		string next = start + page.Length < items.Length ? Convert.ToBase64String(Encoding.UTF8.GetBytes($"o:{start + page.Length}")) : null;
		return Task.FromResult(new CloudPage(page, next));
	}

	public Task<CloudItem> StatAsync(string r, string p, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Root(r);
		if (objects.ContainsKey(p))
		{
			return Task.FromResult(Item(p));
		}

		// A path that is not a key counts as a folder when any key starts with it plus a slash,
		// and the returned folder path ends in that slash.
		string prefix = p.EndsWith('/') ? p : p + "/";
		if (objects.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal)))
		{
			return Task.FromResult(Folder(root, prefix));
		}

		throw new CloudException(CloudErrorCode.NotFound, "No such item.");
	}

	public Task<SearchResult> SearchAsync(string r, string under, string query, OperationOptions o = null, CancellationToken ct = default)
	{
		Root(r);
		o ??= new OperationOptions();
		// Matching is case-insensitive on the last name segment only, after normalizing both
		// sides.
		string normalized = query.Normalize().ToUpperInvariant();
		string prefix = under.Length == 0 || under.EndsWith('/') ? under : under + "/";
		var hits = new List<CloudItem>();
		foreach (var key in Dump())
		{
			ct.ThrowIfCancellationRequested();
			if (key.StartsWith(prefix, StringComparison.Ordinal) && Name(key).Normalize().ToUpperInvariant().Contains(normalized, StringComparison.Ordinal))
			{
				hits.Add(Item(key));
			}

			// Stopping once one hit beyond Limit is found is how truncation is detected: with
			// Limit 3 the fourth hit returns three items flagged true.
			if (hits.Count > o.Limit)
			{
				return Task.FromResult(new SearchResult(hits.Take(o.Limit).ToArray(), true));
			}
		}

		return Task.FromResult(new SearchResult(hits, false));
	}

	public async Task DownloadAsync(string r, string p, Stream d, OperationOptions o = null, CancellationToken ct = default)
	{
		Root(r);
		if (!objects.TryGetValue(p, out byte[] bytes))
		{
			throw new CloudException(CloudErrorCode.NotFound, "No such item.");
		}

		// No MaxBytes means no size limit.
		if (o?.MaxBytes is { } max && bytes.Length > max)
		{
			throw new CloudException(CloudErrorCode.Quota, "Object exceeds max_bytes.");
		}

		await d.WriteAsync(bytes, ct);
	}

	/// <summary>
	/// Returns the key to write: p itself when free or when replacing, a Conflict for Fail, and
	/// otherwise the first free numbered name.
	/// </summary>
	private string Target(string p, OverwriteMode mode)
	{
		if (!objects.ContainsKey(p))
		{
			return p;
		}

		if (mode == OverwriteMode.Replace)
		{
			return p;
		}

		if (mode == OverwriteMode.Fail)
		{
			throw new CloudException(CloudErrorCode.Conflict, "Target exists.");
		}

		int slash = p.LastIndexOf('/');
		string dir = slash < 0 ? "" : p[..(slash + 1)];
		string file = slash < 0 ? p : p[(slash + 1)..];
		int dot = file.LastIndexOf('.');
		// A dot at position 0 is not an extension, so ".env" becomes ".env (1)" while "a/b.txt"
		// becomes "a/b (1).txt", then "a/b (2).txt".
		string stem = dot > 0 ? file[..dot] : file;
		string ext = dot > 0 ? file[dot..] : "";
		for (int k = 1; ; k++)
		{
			string candidate = $"{dir}{stem} ({k}){ext}";
			if (!objects.ContainsKey(candidate))
			{
				return candidate;
			}
		}
	}

	public async Task<OperationReceipt> UploadAsync(string r, string p, Stream s, OperationOptions o = null, CancellationToken ct = default)
	{
		Root(r);
		o ??= new OperationOptions();
		// The target is chosen before the stream is read, so a Fail conflict throws without
		// consuming the source.
		string target = Target(p, o.Overwrite);
		using MemoryStream ms = new MemoryStream();
		await s.CopyToAsync(ms, ct);
		objects[target] = ms.ToArray();
		return new OperationReceipt("upload", "completed", [Item(target)]);
	}

	public Task<OperationReceipt> CopyAsync(string r, string p, string to, OperationOptions o = null, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Root(r);
		if (!objects.TryGetValue(p, out byte[] bytes))
		{
			throw new CloudException(CloudErrorCode.NotFound, "No such item.");
		}

		// Copy defaults to Fail when no options are given, and stores a new array rather than
		// sharing the source bytes.
		var target = Target(to, o?.Overwrite ?? OverwriteMode.Fail);
		objects[target] = bytes.ToArray();
		return Task.FromResult(new OperationReceipt("copy", "completed", [Item(target)]));
	}

	public async Task<OperationReceipt> MoveAsync(string r, string p, string to, OperationOptions o = null, CancellationToken ct = default)
	{
		o ??= new OperationOptions();
		if (!o.Destructive)
		{
			throw new CloudException(CloudErrorCode.ConfirmationRequired, "Move deletes the source.");
		}

		// The root check happens inside CopyAsync, after the destructive check.
		var copied = await CopyAsync(r, p, to, o, ct);
		// A move onto its own key leaves the replaced object where it is.
		if (copied.Items[0].Path != p)
		{
			objects.Remove(p);
		}
		return new OperationReceipt("move", "source_deleted", copied.Items);
	}

	public Task<OperationReceipt> DeleteAsync(string r, string p, OperationOptions o = null, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Root(r);
		o ??= new OperationOptions();
		if (!o.Destructive)
		{
			throw new CloudException(CloudErrorCode.ConfirmationRequired, "Delete needs destructive=true.");
		}

		// An exact key wins over a folder prefix; otherwise every key under the prefix is
		// collected.
		var keys = objects.ContainsKey(p) ? [p] : objects.Keys.Where(k => k.StartsWith(p.EndsWith('/') ? p : p + "/", StringComparison.Ordinal)).ToArray();
		if (keys.Length == 0)
		{
			throw new CloudException(CloudErrorCode.NotFound, "No such item.");
		}

		// Recursive is needed only when more than one key would be removed.
		if (keys.Length > 1 && !o.Recursive)
		{
			throw new CloudException(CloudErrorCode.Conflict, "Folder has contents.");
		}

		// Receipt items carry no size and are sorted before removal.
		var items = keys.Order(Comparer<string>.Create(CompareUtf8)).Select(k => new CloudItem(root, k, Name(k), CloudItemKind.File)).ToArray();
		foreach (string k in keys)
		{
			objects.Remove(k);
		}

		return Task.FromResult(new OperationReceipt("delete", "completed", items));
	}
}
