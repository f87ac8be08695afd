/*
 * Contract tests for ICloudStore, written as an abstract class whose facts run once for each
 * derived class: once over the in-memory store and once over S3CloudStore against the shared S3
 * test server. Each store comes with the root it works in. Every fact uploads keys whose content
 * is the key text, so sizes and downloads can be checked against the key names. CloudConfigTests,
 * at the end, covers loading provider presets and validating S3 connection configs.
 */
using System.Text;
using Norvavan.Cloud;

namespace Zenvador.Tests;

/// <summary>The ICloudStore contract, written once and run over each store.</summary>
public abstract class CloudStoreContract((ICloudStore Store, string Root) made)
{
    readonly ICloudStore _store = made.Store;
    readonly string _root = made.Root;
    /// <summary>
    /// Moves and deletes fail as ConfirmationRequired unless the options set Destructive. Yes is
    /// that setting, extended with with-expressions where Replace or Recursive is also needed.
    /// </summary>
    static readonly OperationOptions Yes = new(Destructive: true);

    async Task Put(params string[] keys)
    {
        // Each key is uploaded with its own name as content, so a.txt is 5 bytes and d/e.txt is 7.
        foreach (var key in keys) await _store.UploadAsync(_root, key, new MemoryStream(Encoding.UTF8.GetBytes(key)));
    }

    Task<OperationReceipt> Up(string key, string text, OverwriteMode mode) =>
        _store.UploadAsync(_root, key, new MemoryStream(Encoding.UTF8.GetBytes(text)), new OperationOptions(Overwrite: mode));

    /// <summary>
    /// Downloads into memory and decodes the bytes as UTF-8, passing options through so MaxBytes
    /// can be tested.
    /// </summary>
    async Task<string> Text(string key, OperationOptions? options = null)
    {
        var bytes = new MemoryStream();
        await _store.DownloadAsync(_root, key, bytes, options);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    static async Task<CloudErrorCode> Fails(Func<Task> call) => (await Assert.ThrowsAsync<CloudException>(call)).Code;

    [Fact]
    public async Task ListPagesThroughFilesAndFolders()
    {
        await Put("a.txt", "b.txt", "c.txt", "d/e.txt", "d/f/g.txt");
        var pages = new List<CloudPage>();
        string? token = null;
        // Requests pages of two and follows NextToken until it is null.
        do pages.Add(await _store.ListAsync(_root, "", token, new OperationOptions(PageSize: 2)));
        while ((token = pages[^1].NextToken) is not null);
        var items = pages.SelectMany(p => p.Items).ToList();
        // Five keys yield four root items, so a page size of 2 needs at least two pages. The root
        // lists one level: three files, then d/ as a folder rolled up from d/e.txt and d/f/g.txt,
        // named without its slash.
        Assert.True(pages.Count >= 2);
        Assert.Equal(["a.txt", "b.txt", "c.txt", "d/"], items.Select(i => i.Path));
        Assert.Equal((CloudItemKind.File, 5L), (items[0].Kind, items[0].Size));
        Assert.Equal((CloudItemKind.Folder, "d"), (items[^1].Kind, items[^1].Name));
        // A folder prefix without a slash lists that folder's contents.
        var d = await _store.ListAsync(_root, "d");
        Assert.Equal(["d/e.txt", "d/f/"], d.Items.Select(i => i.Path));
        Assert.Null(d.NextToken);
    }

    [Fact]
    public async Task StatTellsFileFolderAndMissing()
    {
        await Put("d/e.txt");
        var file = await _store.StatAsync(_root, "d/e.txt");
        // Size 7 is the length of the uploaded text d/e.txt.
        Assert.Equal((CloudItemKind.File, 7L, "e.txt"), (file.Kind, file.Size, file.Name));
        // Stat of a prefix that has keys under it reports a folder, with a trailing slash on its
        // path.
        var folder = await _store.StatAsync(_root, "d");
        Assert.Equal((CloudItemKind.Folder, "d/"), (folder.Kind, folder.Path));
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => _store.StatAsync(_root, "nope")));
    }

    [Fact]
    public async Task SearchMatchesNamesUnderAFolderAndStopsAtTheLimit()
    {
        await Put("x/one.TXT", "x/two.txt", "x/three.txt", "x/read.md", "y/four.txt", "xy/five.txt");
        // The query matches names under x/ ignoring case, skips y/ and xy/ as well as read.md, and
        // returns paths in sorted order.
        var all = await _store.SearchAsync(_root, "x/", "Txt");
        Assert.False(all.Truncated);
        Assert.Equal(["x/one.TXT", "x/three.txt", "x/two.txt"], all.Items.Select(i => i.Path));
        // Giving the folder as x, without a slash, returns the same matches.
        Assert.Equal(all.Items.Select(i => i.Path), (await _store.SearchAsync(_root, "x", "Txt")).Items.Select(i => i.Path));
        // Five names contain txt across the store, so Limit 2 cuts the result and sets Truncated.
        var cut = await _store.SearchAsync(_root, "", "txt", new OperationOptions(Limit: 2));
        Assert.True(cut.Truncated);
        Assert.Equal(2, cut.Items.Count);
    }

    [Fact]
    public async Task UploadFailsReplacesOrRenames()
    {
        await Put("a.txt");
        // Fail mode refuses an existing key. Rename takes the first free counter, first a (1).txt
        // and then a (2).txt. Replace overwrites a.txt and leaves the renamed copies alone.
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => Up("a.txt", "new", OverwriteMode.Fail)));
        Assert.Equal("a (1).txt", (await Up("a.txt", "two", OverwriteMode.Rename)).Items[0].Path);
        Assert.Equal("a (2).txt", (await Up("a.txt", "three", OverwriteMode.Rename)).Items[0].Path);
        await Up("a.txt", "new", OverwriteMode.Replace);
        Assert.Equal(("new", "two"), (await Text("a.txt"), await Text("a (1).txt")));
    }

    [Fact]
    public async Task DownloadHonoursMaxBytes()
    {
        await Put("big.txt");
        var sink = new MemoryStream();
        // big.txt is 7 bytes, so MaxBytes 6 fails as Quota with nothing written to the sink, while
        // 7 succeeds: the limit is inclusive.
        Assert.Equal(CloudErrorCode.Quota, await Fails(() => _store.DownloadAsync(_root, "big.txt", sink, new OperationOptions(MaxBytes: 6))));
        Assert.Equal(0, sink.Length);
        Assert.Equal("big.txt", await Text("big.txt", new OperationOptions(MaxBytes: 7)));
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => Text("none.txt")));
    }

    [Fact]
    public async Task CopyKeepsTheSourceAndRefusesAnExistingTarget()
    {
        await Put("a.txt", "b.txt");
        // Copy reports the target in its receipt and keeps the source. An existing target is a
        // Conflict and keeps its content, and a missing source is NotFound.
        Assert.Equal("c/a.txt", (await _store.CopyAsync(_root, "a.txt", "c/a.txt")).Items[0].Path);
        Assert.Equal(("a.txt", "a.txt"), (await Text("a.txt"), await Text("c/a.txt")));
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => _store.CopyAsync(_root, "a.txt", "b.txt")));
        Assert.Equal("b.txt", await Text("b.txt"));
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => _store.CopyAsync(_root, "none.txt", "z.txt")));
    }

    [Fact]
    public async Task MoveNeedsDestructiveThenDropsTheSource()
    {
        await Put("a.txt");
        // Without Destructive the move is refused and the source stays.
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _store.MoveAsync(_root, "a.txt", "b/a.txt")));
        Assert.Equal("a.txt", await Text("a.txt"));
        // A completed move reports the state source_deleted, and the source can no longer be
        // found.
        Assert.Equal("source_deleted", (await _store.MoveAsync(_root, "a.txt", "b/a.txt", Yes)).State);
        Assert.Equal("a.txt", await Text("b/a.txt"));
        Assert.Equal(CloudErrorCode.NotFound, await Fails(() => _store.StatAsync(_root, "a.txt")));
        try { await _store.MoveAsync(_root, "b/a.txt", "b/a.txt", Yes with { Overwrite = OverwriteMode.Replace }); }
        catch (CloudException) { } // S3 refuses a copy onto itself
        // Whether or not a store throws for a move onto the same key, the key must survive with
        // its content.
        Assert.Equal("a.txt", await Text("b/a.txt"));
    }

    [Fact]
    public async Task DeleteNeedsDestructiveAndAFolderRecursive()
    {
        await Put("a.txt", "d/e.txt", "d/f.txt");
        Assert.Equal(CloudErrorCode.ConfirmationRequired, await Fails(() => _store.DeleteAsync(_root, "a.txt")));
        // A folder delete without Recursive is a Conflict even when confirmed.
        Assert.Equal(CloudErrorCode.Conflict, await Fails(() => _store.DeleteAsync(_root, "d", Yes)));
        Assert.Single((await _store.DeleteAsync(_root, "a.txt", Yes)).Items);
        // The recursive delete lists each removed key, two here.
        Assert.Equal(2, (await _store.DeleteAsync(_root, "d", Yes with { Recursive = true })).Items.Count);
        // ListAsync with no prefix lists the root, which is now empty.
        Assert.Empty((await _store.ListAsync(_root)).Items);
    }
}

/// <summary>
/// Runs the contract over the in-memory store, using its own name mem as the root.
/// </summary>
public sealed class MemoryCloudStoreTests() : CloudStoreContract((new MemoryCloudStore("mem"), "mem"));

/// <summary>
/// Joins the moto collection to share its server. Each instance asks moto.NewBucket() for the
/// bucket it uses as root.
/// </summary>
[Collection("moto")]
public sealed class S3CloudStoreTests(MotoServer moto) : CloudStoreContract(Open(moto))
{
    static (ICloudStore, string) Open(MotoServer moto)
    {
        var bucket = moto.NewBucket();
        // AllowInsecureHttp lets the config accept an http endpoint, which Validate otherwise
        // refuses, as the cases below show.
        var config = new S3ConnectionConfig("moto", new Uri(moto.Endpoint), "us-east-1", "ref", Root: bucket, AllowInsecureHttp: true);
        // The credential callback ignores its three arguments and returns a fixed key pair.
        return (new S3CloudStore(config, (_, _, _) => ValueTask.FromResult(new CloudCredential("key", "secret"))), bucket);
    }

    [Fact]
    public async Task TestConnectionAsksForTheConfiguredBucket()
    {
        var config = new S3ConnectionConfig("moto", new Uri(moto.Endpoint), "us-east-1", "ref", Root: "no-such-bucket", AllowInsecureHttp: true);
        var store = new S3CloudStore(config, (_, _, _) => ValueTask.FromResult(new CloudCredential("key", "secret")));
        // TestConnectionAsync looks up the configured bucket, so a bucket that does not exist
        // fails as NotFound.
        Assert.Equal(CloudErrorCode.NotFound, (await Assert.ThrowsAsync<CloudException>(() => store.TestConnectionAsync())).Code);
    }
}

public class CloudConfigTests
{
    [Fact]
    public void ProviderPresetsLoadsTheShippedS3Services()
    {
        // The shipped file: the endpoint template holds a <region> placeholder, each preset
        // carries its addressing, and every loaded preset is s3.
        var presets = ProviderPresets.Load(Path.Combine(AppContext.BaseDirectory, "providers.json"));
        var aws = presets["amazon-s3"];
        Assert.Equal(("https://s3.<region>.amazonaws.com", "us-east-1", S3Addressing.Virtual), (aws.EndpointTemplate, aws.Region, aws.Addressing));
        Assert.Equal(S3Addressing.Path, presets["cloudflare-r2"].Addressing);
        Assert.Equal(S3Addressing.Both, presets["wasabi"].Addressing);
        Assert.All(presets.Values, p => Assert.Equal("s3", p.Protocol));
    }

    [Fact]
    public void ProviderPresetsSkipsOtherProtocolsAndReadsOddValues()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // Entry a has null template and region and the addressing text Path. Entry b has protocol
        // S3 in upper case and addressing in lower case.
        File.WriteAllText(file, """
            {"providers":[
             {"id":"a","name":"A","protocol":"s3","classification":"c","endpoint_template":null,"region":null,"addressing":"Path","caveats":""},
             {"id":"b","name":"B","protocol":"S3","classification":"c","endpoint_template":"x","region":"r","addressing":"path","caveats":""}]}
            """);
        try
        {
            // Only a loads, so the protocol match is case-sensitive. Its nulls stay null, and its
            // addressing text Path reads as Unknown.
            var a = Assert.Single(ProviderPresets.Load(file)).Value;
            Assert.Equal(("a", null, null, S3Addressing.Unknown), (a.Id, a.EndpointTemplate, a.Region, a.Addressing));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ValidateRefusesInsecureOrIncompleteProfiles()
    {
        S3ConnectionConfig Make(string endpoint, string region = "r", string reference = "ref", bool insecure = false) =>
            new("p", new Uri(endpoint), region, reference, AllowInsecureHttp: insecure);
        // Refused: http without AllowInsecureHttp, http to a non-loopback host even with it, a
        // blank region, and an empty credential reference.
        foreach (var bad in new[]
                 {
                     Make("http://127.0.0.1:9000"), Make("http://s3.example.com", insecure: true),
                     Make("https://s3.example.com", region: " "), Make("https://s3.example.com", reference: ""),
                 })
            Assert.Equal(CloudErrorCode.InvalidConfig, Assert.Throws<CloudException>(bad.Validate).Code);
        // Accepted: https, and plain http to a loopback address when AllowInsecureHttp is set.
        Make("https://s3.example.com").Validate();
        Make("http://127.0.0.1:9000", insecure: true).Validate();
    }
}
