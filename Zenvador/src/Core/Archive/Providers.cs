/*
 * Describes the S3-compatible services a user can pick, checks and builds their own bucket's
 * settings, and keeps both that bucket and the archive sign-in as JSON in the Windows credential
 * store. The storage path runs through SaveJson and LoadJson, which serialise to UTF-8 JSON and
 * call the native credential functions through a marshalled CREDENTIAL struct. OwnBucket and
 * CloudAccount each use their own target name, so saving one never replaces the other.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvador.Core.Archive;

/// Where somebody else's files go: S3-compatible services they already pay for.
public sealed record S3Provider(string Id, string Name, string EndpointTemplate, string DefaultRegion, string Help)
{
    /// <summary>
    /// Order matters because Find falls back to the last entry. EndpointFor fills a trimmed region
    /// into templates such as aws's. It returns null for r2's account placeholder and for other's
    /// empty template, so the user must type that endpoint.
    /// </summary>
    public static readonly IReadOnlyList<S3Provider> All =
    [
        new("aws", "Amazon S3", "https://s3.{region}.amazonaws.com", "us-east-1",
            "Region is the bucket's region, e.g. us-east-1."),
        new("r2", "Cloudflare R2", "https://{account}.r2.cloudflarestorage.com", "auto",
            "Endpoint has your account id: https://<account id>.r2.cloudflarestorage.com. Region stays auto."),
        new("wasabi", "Wasabi", "https://s3.{region}.wasabisys.com", "us-east-1",
            "Region is the bucket's region, e.g. us-east-1 or eu-central-1."),
        new("b2", "Backblaze B2", "https://s3.{region}.backblazeb2.com", "us-west-004",
            "Region is the part after s3. in the bucket's endpoint, e.g. us-west-004."),
        new("gcs", "Google Cloud Storage (HMAC key)", "https://storage.googleapis.com", "auto",
            "Use an HMAC key (Cloud Storage settings, Interoperability). Region stays auto."),
        new("other", "Other S3-compatible", "", "us-east-1",
            "Any service that speaks S3 with path-style URLs."),
    ];

    /// <summary>
    /// An unknown or mistyped id gets the last entry, the generic S3-compatible one with no
    /// template.
    /// </summary>
    public static S3Provider Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[^1];

    /// The endpoint for the selected region. Null when it still needs the user's account part.
    public string? EndpointFor(string region) =>
        EndpointTemplate.Length == 0 || EndpointTemplate.Contains("{account}")
            ? null : EndpointTemplate.Replace("{region}", region.Trim());
}

/// Somebody's own bucket, kept in the Windows credential store.
public sealed record OwnBucket(string Provider, S3Key Key)
{
    /// <summary>
    /// One bucket per target name for this Windows user, since writing a generic credential under
    /// an existing target replaces it.
    /// </summary>
    public const string Target = "Zenvador/own-s3";

    /// What's wrong with what's been typed, or null. Only the shape is checked.
    public static string? Problem(string endpoint, string region, string bucket, string keyId, string secret)
    {
        // A host that still holds a brace is an unfilled template placeholder pasted in as the
        // endpoint.
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Contains('{'))
        {
            return "The endpoint must be an https:// address.";
        }
        if (region.Trim().Length == 0)
        {
            return "Fill in the region (auto for R2 and Google Cloud Storage).";
        }
        var name = bucket.Trim();
        // For example "ab" is too short, and "My-Photos" fails on its capitals.
        if (name is { Length: < 3 or > 63 } || name.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c is not ('-' or '.')))
        {
            return "The bucket name is 3-63 lower-case letters, digits, dots or dashes.";
        }
        // The values are trimmed first, so whitespace-only keys are rejected too.
        if (keyId.Trim().Length == 0 || secret.Trim().Length == 0)
        {
            return "Fill in the access key id and the secret.";
        }
        return null;
    }

    /// <summary>
    /// Every value is trimmed as Problem checked it, and trailing slashes are cut from the
    /// endpoint.
    /// </summary>
    public static OwnBucket From(string provider, string endpoint, string region, string bucket,
        string keyId, string secret) =>
        new(provider, new(endpoint.Trim().TrimEnd('/'), bucket.Trim(), keyId.Trim(), secret.Trim(), region.Trim()));

    /// <summary>
    /// Falls back to the raw endpoint text when it doesn't parse as an absolute URI.
    /// </summary>
    public string Where => Key.Bucket + " on " + (Uri.TryCreate(Key.Endpoint, UriKind.Absolute, out var u) ? u.Host : Key.Endpoint);

    /// <summary>
    /// The access key id goes in the credential's user name, and the secret lives only inside the
    /// JSON blob.
    /// </summary>
    public static void Save(OwnBucket bucket, string target = Target) =>
        CloudSecrets.SaveJson(bucket, target, bucket.Key.AccessKeyId);

    public static OwnBucket? Load(string target = Target) => CloudSecrets.LoadJson<OwnBucket>(target);
    public static void Forget(string target = Target) => CloudSecrets.Forget(target);
}

public static class CloudSecrets
{
    /// <summary>
    /// Kept separate from OwnBucket.Target so the sign-in and the bucket are stored side by side.
    /// </summary>
    public const string Target = "Zenvador/ixteza.space";

    // Kept in the Windows credential store for this PC's user.
    public static void Save(CloudAccount account, string target = Target)
        => SaveJson(account, target, account.Email ?? "zenvador");

    public static CloudAccount? Load(string target = Target) => LoadJson<CloudAccount>(target);

    /// <summary>
    /// The blob goes into unmanaged memory because CREDENTIAL carries it as a pointer. The finally
    /// frees that memory whether or not the write succeeds. Local-machine persistence keeps the
    /// entry for this user across sign-outs on this PC.
    /// </summary>
    public static void SaveJson<T>(T value, string target, string userName)
    {
        var blob = JsonSerializer.SerializeToUtf8Bytes(value);
        var buffer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = buffer,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = userName,
            };
            // GetLastWin32Error holds the write's error because the import sets SetLastError.
            if (!CredWrite(ref credential, 0))
            {
                throw new InvalidOperationException(
                    $"Windows didn't keep the sign-in (error {Marshal.GetLastWin32Error()}).");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns null when nothing is stored under the target or the stored JSON doesn't fit T.
    /// </summary>
    public static T? LoadJson<T>(string target) where T : class
    {
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var buffer))
        {
            return null;
        }
        try
        {
            // The blob is copied into managed memory before CredFree in the finally releases the
            // buffer Windows allocated.
            var credential = Marshal.PtrToStructure<CREDENTIAL>(buffer);
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(blob));
        }
        catch (JsonException) { return null; }
        finally
        {
            CredFree(buffer);
        }
    }

    /// <summary>
    /// The result of the delete is ignored, so forgetting a target that was never saved does
    /// nothing visible.
    /// </summary>
    public static void Forget(string target = Target) => CredDelete(target, CRED_TYPE_GENERIC, 0);

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types follow the native credential layout that CredRead and CredWrite
    /// marshal. The strings are sent as UTF-16 because of CharSet.Unicode, and LastWritten holds
    /// the native timestamp as a long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// Releases memory that CredRead allocated; LoadJson calls it for every successful read.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
