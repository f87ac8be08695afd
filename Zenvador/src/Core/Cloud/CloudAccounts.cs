using System.Text.Json;
using Zenvador.Core.Archive;
using Norvavan.Cloud;

namespace Zenvador.Core.Cloud;

/// <summary>
///     The user's Cloud accounts: what each endpoint is, where its key lives in the vault, and how to open it.
///     The secrets never come through here except to be saved or to build a store.
/// </summary>
/// default to the real file, the platform vault, and the archive's own bucket
public sealed class CloudAccounts(string? file = null, ICloudSecrets? secrets = null,
    Func<OwnBucket?>? legacyLoad = null, Action? legacyForget = null)
{
    /// <summary>The id the legacy archive bucket shows up under, so Cloud and Archive share rows.</summary>
    public const string LegacyId = "own-s3";
    /// <summary>
    /// The display name the adopted legacy row is given, both on adoption and when Archive saves
    /// its bucket again.
    /// </summary>
    public const string LegacyName = "Your own S3 bucket";

    readonly string _path = file ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvador",
        "cloud-accounts.json");

    readonly ICloudSecrets _vault = secrets ?? new WindowsCloudSecrets();
    /// <summary>
    /// Both legacy delegates use the same vault path as Archive, so adopting reads the bucket
    /// Archive wrote and forgetting removes that copy.
    /// </summary>
    readonly Func<OwnBucket?> _loadLegacy = legacyLoad ?? (() => OwnBucket.Load(OwnBucket.Target));
    readonly Action _forgetLegacy = legacyForget ?? (() => OwnBucket.Forget(OwnBucket.Target));

    /// <summary>The vault reference for an id, so two accounts never share one.</summary>
    public static string Reference(string id) => "Zenvador/cloud/" + id;

    /// <summary>A fresh 12 hex character id.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Indented so the accounts file stays readable by hand; only rows are written, never secrets.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The saved accounts, with the legacy archive bucket adopted exactly once.</summary>
    public IReadOnlyList<CloudAccountRecord> Load()
    {
        List<CloudAccountRecord> list = [];
        if (File.Exists(_path))
            try
            {
                // A corrupt or unreadable file acts as an empty list, and the next SaveFile
                // overwrites it.
                list = JsonSerializer.Deserialize<List<CloudAccountRecord>>(File.ReadAllText(_path)) ?? [];
            }
            catch (JsonException)
            {
                list = [];
            }

        // The bucket Zenvador Archive already kept gets its own row here, but it still saves to the same
        // place. Adopting copies the row and takes nothing away; OwnBucket.Forget deletes the only copy.
        if (list.All(x => x.Id != LegacyId) && _loadLegacy() is { } legacy)
        {
            // The secret goes into the vault before the row is written, so a saved row always has
            // a key to find.
            var reference = Reference(LegacyId);
            _vault.Save(reference, new CloudSecret(legacy.Key.AccessKeyId, legacy.Key.SecretAccessKey));
            list.Add(new CloudAccountRecord(LegacyId, LegacyName, legacy.Provider, legacy.Key.Endpoint,
                legacy.Key.Region, legacy.Key.Bucket, S3Addressing.Virtual, reference));
            // Written at once, so the next Load finds LegacyId and does not adopt again.
            SaveFile(list);
        }

        return list;
    }

    /// <summary>The account with this id, or null.</summary>
    public CloudAccountRecord? Find(string id) => Load().FirstOrDefault(x => x.Id == id);

    /// <summary>Saves the record and its secret together; the record never carries the secret.</summary>
    public CloudAccountRecord Save(CloudAccountRecord account, CloudSecret secret)
    {
        // Dropping any row with the same id first makes Save an upsert: saving twice leaves one
        // row.
        var list = Load().Where(x => x.Id != account.Id).ToList();
        // The vault write comes before the file, so a failure here leaves the old row untouched.
        _vault.Save(account.CredentialReference, secret);
        list.Add(account);
        SaveFile(list);
        return account;
    }

    /// <summary>Removes the account, wipes its vault entry, and forgets the archive bucket if this was it.</summary>
    public void Remove(string id)
    {
        var list = Load().ToList();
        var gone = list.FirstOrDefault(x => x.Id == id);
        if (gone is null) return;
        // The vault entry is wiped first, so a row never outlives its key without the file saying
        // so.
        _vault.Delete(gone.CredentialReference);
        list.Remove(gone);
        SaveFile(list);
        // The legacy copy is forgotten last, after the row is gone from the file.
        if (id == LegacyId) _forgetLegacy(); // so Archive stops finding a key it no longer has
    }

    /// <summary>The saved key for an account, or null if the vault lost it.</summary>
    public CloudSecret? Secret(CloudAccountRecord account) => _vault.Load(account.CredentialReference);

    /// <summary>Signs from the vault for every store opened for a saved account.</summary>
    public CredentialResolver Resolver => (reference, _, ct) =>
    {
        ct.ThrowIfCancellationRequested();
        // A missing vault entry surfaces as Authentication, which ErrorText shows as a key problem.
        var secret = _vault.Load(reference)
                     ?? throw new CloudException(CloudErrorCode.Authentication, "Saved credentials are unavailable.");
        return ValueTask.FromResult(new CloudCredential(secret.AccessKeyId, secret.SecretAccessKey,
            secret.SessionToken));
    };

    /// <summary>What Test asks for, before the secret is saved.</summary>
    public static S3ConnectionConfig Config(CloudAccountRecord a) => new(a.Provider, new Uri(a.Endpoint), a.Region,
        a.CredentialReference, Addressing: a.Addressing, Root: a.Bucket);

    /// <summary>A store for a saved account, signing from the vault through one shared resolver.</summary>
    public S3CloudStore Open(CloudAccountRecord a) => new(Config(a), Resolver);

    /// <summary>A store for a key the user is typing now, before it is saved.</summary>
    public static S3CloudStore Open(CloudAccountRecord a, CloudSecret secret) =>
        new(Config(a), (_, _, ct) =>
        {
            // The secret is captured by the closure only, and nothing is written to the vault.
            ct.ThrowIfCancellationRequested();
            return ValueTask.FromResult(new CloudCredential(secret.AccessKeyId, secret.SecretAccessKey,
                secret.SessionToken));
        });

    /// <summary>A store's bucket access, argued by asking for a root listing.</summary>
    public static async Task<CloudCapabilities> Test(ICloudStore store, string bucket, CancellationToken ct = default)
    {
        // The listing runs first, so a wrong bucket or key throws before capabilities are read.
        await store.ListAsync(bucket, "", null, new OperationOptions(1), ct);
        return await store.TestConnectionAsync(ct);
    }

    /// <summary>Calls an adopted row tested. Never forgets the only copy here.</summary>
    public void MigrationTested(string id)
    {
        // Forgets the legacy copy only while the adopted row still exists, so the key is never
        // left with no copy.
        if (id == LegacyId && Load().Any(x => x.Id == id)) _forgetLegacy(); // the adopted copy won
    }

    /// <summary>Archive's bucket. Reads the kept one first, and the vault only if it is gone.</summary>
    public OwnBucket? ArchiveBucket()
    {
        // The legacy copy wins while it exists; the vault row is only the fallback after a
        // migration.
        if (_loadLegacy() is { } legacy) return legacy;
        var account = Find(LegacyId);
        if (account is null || Secret(account) is not { } secret) return null;
        return new OwnBucket(account.Provider, new S3Key(account.Endpoint, account.Bucket, secret.AccessKeyId,
            secret.SecretAccessKey, account.Region));
    }

    /// <summary>Archive saved its bucket. Refreshes the row, then forgets the legacy copy.</summary>
    public void SaveArchiveBucket(OwnBucket b)
    {
        Save(new CloudAccountRecord(LegacyId, LegacyName, b.Provider, b.Key.Endpoint, b.Key.Region,
                b.Key.Bucket, S3Addressing.Virtual, Reference(LegacyId)),
            new CloudSecret(b.Key.AccessKeyId, b.Key.SecretAccessKey));
        // Called only after Save returned, so if Save throws the legacy copy still holds the key.
        _forgetLegacy(); // the legacy copy last
    }

    /// <summary>Writes the file atomically. The credential stays in the vault.</summary>
    void SaveFile(List<CloudAccountRecord> rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a temp file and moving it over means a crash mid-write leaves the old file
        // whole.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(rows, Json));
        File.Move(temp, _path, true);
    }

    /// <summary>The reason the fields cannot be saved yet. Null when they can.</summary>
    public static string? Problem(string name, string endpoint, string region, string bucket, string keyId,
        string secret)
    {
        if (name.Trim().Length == 0) return "Give the account a name, like Photos on R2.";
        return OwnBucket.Problem(endpoint, region, bucket, keyId, secret);
    }

    /// <summary>A validated record for these fields, with a fresh id and its own vault entry.</summary>
    public static CloudAccountRecord From(string id, string name, string provider, string endpoint, string region,
        string bucket, S3Addressing addressing)
        => new(id, name.Trim(), provider, endpoint.Trim().TrimEnd('/'), region.Trim(), bucket.Trim(), addressing,
            Reference(id));

    /// <summary>What went wrong, in one sentence. The token that was asked for stays out.</summary>
    public static string ErrorText(Exception e)
    {
        // Only fixed sentences are returned, so the exception message, which may carry request
        // details, never reaches the user.
        return e is CloudException ce
            ? ce.Code switch
            {
                CloudErrorCode.Authentication => "The saved key was not accepted. Check the access key id and secret.",
                CloudErrorCode.Permission => "This key does not have permission for that.",
                CloudErrorCode.NotFound => "That item or bucket was not found.",
                CloudErrorCode.Conflict => "An item with that name already exists.",
                CloudErrorCode.Throttled => "The service asked Zenvador to slow down. Try again in a moment.",
                CloudErrorCode.Quota => "The service's limit was reached.",
                CloudErrorCode.InvalidConfig => "The account settings are not valid. Check the endpoint and region.",
                CloudErrorCode.Network => "The service could not be reached. Check the endpoint and your connection.",
                CloudErrorCode.Cancelled => "Cancelled.",
                CloudErrorCode.Unsupported => "This service does not support that operation.",
                CloudErrorCode.ConfirmationRequired => "Zenvador asks before it deletes anything.",
                _ => "The service refused the request."
            }
            : e is OperationCanceledException
                ? "Cancelled."
                : e is IOException or UnauthorizedAccessException
                    ? "The file on this PC could not be read or written."
                    : "The cloud operation failed.";
    }
}
