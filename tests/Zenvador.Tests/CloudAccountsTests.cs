/*
 * Tests CloudAccounts, which keeps S3 account rows in a JSON file and their secrets in a vault
 * keyed by a reference string, along with its static helpers for validation, error wording and
 * provider presets. Each test builds new CloudAccounts instances over one temp file and one
 * in-memory Vault, so a second instance reading the same file proves the data persisted. A legacy
 * OwnBucket comes in through a getter delegate and a forget delegate. Tests count forget calls to
 * check when the legacy bucket is adopted and when it is dropped.
 */
using Norvavan.Cloud;
using Zenvador.Core.Archive;
using Zenvador.Core.Cloud;

namespace Zenvador.Tests;

public sealed class CloudAccountsTests : IDisposable
{
    /// <summary>The test's vault: a dictionary.</summary>
    sealed class Vault : Dictionary<string, CloudSecret>, ICloudSecrets
    {
        public void Save(string reference, CloudSecret secret) => this[reference] = secret;
        public CloudSecret? Load(string reference) => TryGetValue(reference, out var secret) ? secret : null;
        public void Delete(string reference) => Remove(reference);
    }

    /// <summary>
    /// A GUID-named directory for each test instance, so parallel tests do not share the accounts
    /// file. Dispose deletes it recursively if it was created.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zv-accounts-" + Guid.NewGuid().ToString("N"));
    readonly string _file;
    readonly Vault _vault = new();
    /// <summary>
    /// The legacy bucket used by the adoption tests. Its endpoint, region, bucket and key pair
    /// reappear in the expected adopted row and vault secret.
    /// </summary>
    readonly OwnBucket _own = new("wasabi", new S3Key("https://s3.w.com", "arch", "LK", "LS", "eu-central-1"));
    /// <summary>
    /// _legacy is what the getter delegate hands to CloudAccounts. _forgets counts calls to the
    /// forget delegate, which also nulls _legacy, so a later instance sees no legacy bucket.
    /// </summary>
    OwnBucket? _legacy;
    int _forgets;

    public CloudAccountsTests() => _file = Path.Combine(_dir, "cloud-accounts.json");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// Every call builds a new instance over the same file and vault, so state shared between calls
    /// can only come through disk or the vault.
    /// </summary>
    CloudAccounts Accounts() => new(_file, _vault, () => _legacy, () => { _forgets++; _legacy = null; });

    static CloudAccountRecord Row(string id, string name) =>
        CloudAccounts.From(id, name, "wasabi", " https://s3.x.com/ ", "us-east-1", "bucket", S3Addressing.Path);

    [Fact]
    public void SaveLoadFindRemove()
    {
        Directory.CreateDirectory(_dir);
        // Broken JSON in the accounts file must read as no accounts rather than throw.
        File.WriteAllText(_file, "{not json");
        var accounts = Accounts();
        Assert.Empty(accounts.Load());
        // Saving id1 twice replaces the row: the later name Pics wins and keeps its place ahead of
        // Docs.
        accounts.Save(Row("id1", " Photos "), new("AK", "SK"));
        accounts.Save(Row("id1", "Pics"), new("AK2", "SK2"));
        accounts.Save(Row("id2", "Docs"), new("BK", "BS"));
        var again = Accounts();
        Assert.Equal(["Pics", "Docs"], again.Load().Select(a => a.Name));
        // The credential reference is Zenvador/cloud/ followed by the account id.
        Assert.Equal(("https://s3.x.com", "Zenvador/cloud/id1"), (again.Find("id1")!.Endpoint, again.Find("id1")!.CredentialReference));
        Assert.Null(again.Find("none"));
        // Only the reference reaches the file; the secret key stays in the vault.
        Assert.DoesNotContain("SK2", File.ReadAllText(_file));
        again.Remove("id1");
        // Removing an unknown id neither throws nor changes anything.
        again.Remove("none");
        Assert.Equal(["id2"], Accounts().Load().Select(a => a.Id));
        // Removing id1 also deleted its vault entry, leaving only id2's.
        Assert.Equal(["Zenvador/cloud/id2"], _vault.Keys);
        // Ordinary account work never calls the legacy forget delegate.
        Assert.Equal(0, _forgets);
    }

    [Fact]
    public async Task SecretAndResolverReadTheVault()
    {
        var accounts = Accounts();
        var row = accounts.Save(Row("id1", "Photos"), new("AK", "SK", "TOK"));
        Assert.Equal(new CloudSecret("AK", "SK", "TOK"), accounts.Secret(row));
        // Resolver has the three-argument form of the credential callback that S3CloudStore takes
        // further down. It reads the vault by reference and turns the CloudSecret into a
        // CloudCredential.
        Assert.Equal(new CloudCredential("AK", "SK", "TOK"), await accounts.Resolver(row.CredentialReference, null, default));
        // A reference with no vault entry fails as an Authentication error, not as NotFound.
        var lost = await Assert.ThrowsAsync<CloudException>(async () => await accounts.Resolver("Zenvador/cloud/none", null, default));
        Assert.Equal(CloudErrorCode.Authentication, lost.Code);
        // Secret returns null for a row whose reference has nothing in the vault.
        Assert.Null(accounts.Secret(Row("none", "Lost")));
    }

    [Fact]
    public void LegacyBucketIsAdoptedExactlyOnce()
    {
        _legacy = _own;
        // With a legacy bucket present and no accounts file, Load adopts it as one row under
        // LegacyId and LegacyName.
        var row = Assert.Single(Accounts().Load());
        var reference = CloudAccounts.Reference(CloudAccounts.LegacyId);
        // The adopted row takes the legacy key's endpoint, region and bucket, uses Virtual
        // addressing, and its secret is stored under the legacy reference.
        Assert.Equal(new CloudAccountRecord(CloudAccounts.LegacyId, CloudAccounts.LegacyName, "wasabi", "https://s3.w.com",
            "eu-central-1", "arch", S3Addressing.Virtual, reference), row);
        Assert.Equal(new CloudSecret("LK", "LS"), _vault[reference]);
        // After the vault is cleared, a second instance finds the row already in the file and does
        // not write the secret again. Adoption alone leaves the forget count at zero and the
        // legacy bucket in place.
        _vault.Clear();
        Assert.Single(Accounts().Load());
        Assert.Empty(_vault);
        Assert.Equal((0, _own), (_forgets, _legacy));
    }

    [Fact]
    public void MigrationTestedForgetsOnlyAnAdoptedLegacyRow()
    {
        // Before any legacy bucket exists, a tested migration of LegacyId does not call forget.
        Accounts().MigrationTested(CloudAccounts.LegacyId);
        Assert.Equal(0, _forgets);
        _legacy = _own;
        // An ordinary id does not forget the legacy bucket, even when one is present.
        Accounts().MigrationTested("id1");
        Assert.Equal(0, _forgets);
        // With the legacy bucket present, a tested migration of LegacyId calls forget once, and
        // the adopted row still stays in the file.
        Accounts().MigrationTested(CloudAccounts.LegacyId);
        Assert.Equal(1, _forgets);
        Assert.Null(_legacy);
        Assert.NotNull(Accounts().Find(CloudAccounts.LegacyId));
    }

    [Fact]
    public void ArchiveBucketReadsTheKeptCopyThenTheVaultRow()
    {
        var accounts = Accounts();
        // With no legacy bucket and no rows, there is no archive bucket.
        Assert.Null(accounts.ArchiveBucket());
        _legacy = _own with { Provider = "kept" };
        accounts.Load();
        // After Load, ArchiveBucket returns the kept legacy copy, shown by its changed Provider.
        Assert.Equal("kept", accounts.ArchiveBucket()!.Provider);
        var moved = _own with { Key = _own.Key with { Bucket = "arch2" } };
        // Saving a new archive bucket calls forget once and clears the legacy copy.
        accounts.SaveArchiveBucket(moved);
        Assert.Equal(1, _forgets);
        Assert.Null(_legacy);
        // From then on the bucket is read back from the vault-backed row, which keeps the legacy
        // name.
        Assert.Equal(moved, accounts.ArchiveBucket());
        Assert.Equal(CloudAccounts.LegacyName, Assert.Single(accounts.Load()).Name);
        // Removing the legacy row forgets again and leaves no archive bucket.
        accounts.Remove(CloudAccounts.LegacyId);
        Assert.Equal(2, _forgets);
        Assert.Null(accounts.ArchiveBucket());
    }

    [Fact]
    public void ProblemNamesTheFirstMissingField()
    {
        // Problem checks the fields in argument order and returns a sentence for the first that is
        // blank or bad, or null when all pass.
        Assert.StartsWith("Give the account a name", CloudAccounts.Problem(" ", "https://s3.x.com", "auto", "bucket", "k", "s"));
        Assert.Equal("The endpoint must be an https:// address.", CloudAccounts.Problem("Photos", "http://s3.x.com", "auto", "bucket", "k", "s"));
        Assert.Null(CloudAccounts.Problem("Photos", "https://s3.x.com", "auto", "bucket", "k", "s"));
    }

    [Fact]
    public void ErrorTextIsOneFixedSentencePerKind()
    {
        // Builds one text for each CloudErrorCode. The texts must all differ, and none may echo
        // the exception message, which is checked by the number 42 not appearing.
        var texts = Enum.GetValues<CloudErrorCode>().Select(c => CloudAccounts.ErrorText(new CloudException(c, "request 42"))).ToList();
        Assert.Equal(texts.Count, texts.Distinct().Count());
        Assert.All(texts, t => Assert.DoesNotContain("42", t));
        // Indexing texts by the enum's integer value assumes the values run from 0 in declaration
        // order, matching GetValues.
        Assert.Equal("The saved key was not accepted. Check the access key id and secret.", texts[(int)CloudErrorCode.Authentication]);
        // Non-cloud exceptions map by type: cancellation, IO, and a generic fallback for anything
        // else.
        Assert.Equal("Cancelled.", CloudAccounts.ErrorText(new OperationCanceledException()));
        Assert.Equal("The file on this PC could not be read or written.", CloudAccounts.ErrorText(new IOException("x")));
        Assert.Equal("The cloud operation failed.", CloudAccounts.ErrorText(new InvalidOperationException("x")));
    }

    [Fact]
    public void PresetsOfferTheShippedServicesThenOther()
    {
        // Reads the providers.json copied beside the test binary. The last entry must be the Other
        // preset and the rest sorted by name, ignoring case.
        var all = CloudPresets.Load(Path.Combine(AppContext.BaseDirectory, "providers.json"));
        var names = all.SkipLast(1).Select(p => p.Name).ToList();
        Assert.True(names.Count > 1);
        Assert.Equal(names.Order(StringComparer.OrdinalIgnoreCase), names);
        Assert.Equal(CloudPresets.OtherId, all[^1].Id);
        Directory.CreateDirectory(_dir);
        File.WriteAllText(_file, "{}");
        // No path, a JSON object with no providers, and a missing file each yield just the Other
        // preset.
        foreach (var none in new[] { null, _file, Path.Combine(_dir, "missing.json") })
            Assert.Equal([CloudPresets.OtherId], CloudPresets.Load(none).Select(p => p.Id));
        // An unknown id falls back to Other.
        Assert.Equal(CloudPresets.OtherId, CloudPresets.Find(all, "nope").Id);

        ProviderPreset Find(string id) => CloudPresets.Find(all, id);
        // EndpointFor trims the region and fills it into the preset's endpoint; a preset with a
        // fixed endpoint ignores the region.
        Assert.Equal("https://s3.eu-west-1.amazonaws.com", CloudPresets.EndpointFor(Find("amazon-s3"), " eu-west-1 "));
        Assert.Equal("https://storage.googleapis.com", CloudPresets.EndpointFor(Find("google-cloud-storage"), ""));
        // A blank region, the region auto, and the Other preset each give an empty endpoint.
        Assert.All(new[] { (Find("amazon-s3"), " "), (Find("cloudflare-r2"), "auto"), (Find("other"), "x") },
            r => Assert.Equal("", CloudPresets.EndpointFor(r.Item1, r.Item2)));
        // DefaultRegion and RegionHint are empty where the preset supplies none.
        Assert.Equal(("us-east-1", ""), (CloudPresets.DefaultRegion(Find("amazon-s3")), CloudPresets.DefaultRegion(Find("backblaze-b2"))));
        Assert.Equal("", CloudPresets.RegionHint(Find("amazon-s3")));
        Assert.Equal("The part after s3. in the bucket's endpoint, e.g. us-west-004.", CloudPresets.RegionHint(Find("backblaze-b2")));
        // The preset that CloudConfigTests reads as Both defaults here to Virtual.
        Assert.Equal([S3Addressing.Path, S3Addressing.Virtual, S3Addressing.Virtual],
            new[] { "cloudflare-r2", "wasabi", "amazon-s3" }.Select(id => CloudPresets.DefaultAddressing(Find(id))));
    }
}
