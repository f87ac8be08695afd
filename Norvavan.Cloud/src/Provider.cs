using System.Text.Json.Serialization;

namespace Norvavan.Cloud;

/// <summary>Result for a destructive or reversible operation.</summary>
public sealed record OperationReceipt(
    string Operation,
    string State,
    IReadOnlyList<CloudItem> Items,
    string? RequestId = null,
    IReadOnlyDictionary<string, string>? Undo = null);

/// <summary>Provider-level capabilities exposed to callers.</summary>
public sealed record CloudCapabilities(IReadOnlySet<string> Values);

/// <summary>Bounds for a cloud enumeration or operation.</summary>
public sealed record OperationOptions(
    int PageSize = 1000,
    int Limit = 1_000,
    long? MaxBytes = null,
    OverwriteMode Overwrite = OverwriteMode.Fail,
    bool Destructive = false,
    bool Recursive = false);

/// <summary>Provider-neutral exception for cloud runtime and contract failures.</summary>
public sealed class CloudException : Exception
{
    /// <summary>Create a cloud exception.</summary>
    public CloudException(CloudErrorCode code, string message, string? providerCode = null,
        string? requestId = null, Exception? inner = null)
        : base(message, inner)
    {
        // Code is the normalized category callers branch on; the store's own code and request id
        // are kept beside it unchanged, so one type covers every provider without losing detail.
        Code = code;
        // Null when the failure has no store-side code, such as a contract check made before any
        // request.
        ProviderCode = providerCode;
        // Null when no request reached the store; keep it when present so a failure can be traced
        // on the provider side.
        RequestId = requestId;
    }

    /// <summary>Normalized norvavan error code.</summary>
    public CloudErrorCode Code { get; }

    /// <summary>Provider-specific code, when available.</summary>
    public string? ProviderCode { get; }

    /// <summary>Provider request ID, when available.</summary>
    public string? RequestId { get; }
}
