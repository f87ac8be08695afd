/*
 * Defines key-addressed archive storage. Files upload with a SHA-256 hex digest, content type,
 * metadata and optional byte-count progress, and download to bytes or a local path. Listing is
 * paged.
 */
namespace Zenvador.Core.Archive;

/// <summary>The storage an archive is written to and read from.</summary>
public interface IArchiveStore
{
	Task<string> PutFile(string key, string file, string sha256Hex, string contentType, IDictionary<string, string> meta, IProgress<long>? progress = null, CancellationToken ct = default);

	Task PutBytes(string key, byte[] body, string contentType, CancellationToken ct = default);

	Task<S3Head> Head(string key, CancellationToken ct = default);

	Task<byte[]> GetBytes(string key, CancellationToken ct = default);

	Task GetFile(string key, string file, CancellationToken ct = default);

	/// <summary>
	/// Each call returns one page of keys under the prefix; pass the returned Next back in to fetch
	/// the following page.
	/// </summary>
	Task<(List<(string Key, long Size)> Keys, string? Next)> List(string prefix, string? next = null, CancellationToken ct = default);

	Task Delete(string key, CancellationToken ct = default);
}
