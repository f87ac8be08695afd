/*
 * Defines the provider-neutral storage contract: the error categories a store reports, how writes
 * treat an existing target, the S3 addressing styles, a delegate that turns stored credential
 * references into credentials, and the async operations every store exposes over a root and a
 * path.
 */
namespace Norvavan.Cloud;

public static class Contract { public const string Version = "0.1.0"; }
/// <summary>
/// S3CloudStore maps HTTP statuses and S3 error codes into these, and raises ConfirmationRequired
/// when a move or delete is called without the destructive opt-in.
/// </summary>
public enum CloudErrorCode { Authentication, Permission, NotFound, Conflict, Throttled, Quota, InvalidConfig, Network, Cancelled, Unsupported, ProviderError, ConfirmationRequired }
/// <summary>
/// Fail raises Conflict when the target exists, Replace writes over it, and Rename picks the first
/// free "stem (n).ext" name.
/// </summary>
public enum OverwriteMode { Fail, Replace, Rename }
/// <summary>
/// When the S3 client is built, only Virtual turns path-style addressing off; Path, Both and
/// Unknown all force path-style requests.
/// </summary>
public enum S3Addressing { Path, Virtual, Both, Unknown }

/// <summary>
/// Receives references rather than secrets; a returned credential with a null SessionToken becomes
/// basic credentials, otherwise session credentials.
/// </summary>
public delegate ValueTask<CloudCredential> CredentialResolver(string credentialReference, string? sessionTokenReference, CancellationToken cancellationToken);

/// <summary>
/// For S3 a root is a bucket and a path is an object key or a "/"-ended prefix; ListAsync takes the
/// continuation token from the previous page.
/// </summary>
public interface ICloudStore
{
    Task<CloudCapabilities> TestConnectionAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudItem>> ListRootsAsync(CancellationToken cancellationToken = default);
    Task<CloudPage> ListAsync(string root, string path = "", string? token = null, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task<CloudItem> StatAsync(string root, string path, CancellationToken cancellationToken = default);
    Task<SearchResult> SearchAsync(string root, string under, string query, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task DownloadAsync(string root, string path, Stream destination, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task<OperationReceipt> UploadAsync(string root, string path, Stream content, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task<OperationReceipt> CopyAsync(string root, string path, string to, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task<OperationReceipt> MoveAsync(string root, string path, string to, OperationOptions? options = null, CancellationToken cancellationToken = default);
    Task<OperationReceipt> DeleteAsync(string root, string path, OperationOptions? options = null, CancellationToken cancellationToken = default);
}
