using Norvavan.Cloud;

namespace Zenvador.Core.Cloud;

/// <summary>One saved Cloud account. Its key lives in the vault under CredentialReference.</summary>
public sealed record CloudAccountRecord(string Id, string Name, string Provider, string Endpoint, string Region,
    string Bucket, S3Addressing Addressing, string CredentialReference);

/// <summary>The key to one account, as the vault keeps it.</summary>
public sealed record CloudSecret(string AccessKeyId, string SecretAccessKey, string? SessionToken = null);
