/*
 * Tests the pure helpers used by the hosted web page and the storage settings. SpaceHost decides
 * which URLs may load, which message origin counts as the page, and how a posted JSON message maps
 * to a SpaceMessage. OwnBucket and S3Provider check, trim and describe user-entered S3 settings.
 * RecycleBin.Restore is run against hand-built recycle-bin records in a temp folder.
 */
using System.Text;
using Zenvador.Core;
using Zenvador.Core.Archive;

namespace Zenvador.Tests;

public class SpaceHostTests
{
    /// <summary>
    /// Only https on the default port passes, with the host compared case-insensitively. Other
    /// allowed hosts must match exactly or be a subdomain; "evilstripe.com" and
    /// "stripe.com.evil.example" both fail. The about:blank and data: URLs pass.
    /// </summary>
    [Theory]
    [InlineData("https://app.portal.example/#/app/space", true)]
    [InlineData("https://APP.portal.example:443/x", true)]
    [InlineData("https://js.stripe.com/v3", true)]
    [InlineData("https://hcaptcha.com", true)]
    [InlineData("about:blank", true)]
    [InlineData("data:text/html,hi", true)]
    [InlineData("http://app.portal.example/", false)]
    [InlineData("https://app.portal.example:8443/", false)]
    [InlineData("https://evilstripe.com/", false)]
    [InlineData("https://stripe.com.evil.example/", false)]
    [InlineData("file:///c:/x", false)]
    [InlineData("not a url", false)]
    public void AllowedOnlyThePageAndItsFrames(string url, bool allowed) => Assert.Equal(allowed, SpaceHost.Allowed(url));

    /// <summary>
    /// Unlike Allowed, only the page's own https origin counts here; an allowed frame host such as
    /// js.stripe.com does not.
    /// </summary>
    [Theory]
    [InlineData("https://app.portal.example", true)]
    [InlineData("https://app.portal.example:8443", false)]
    [InlineData("http://app.portal.example", false)]
    [InlineData("https://js.stripe.com", false)]
    [InlineData("", false)]
    public void FromPageOnlyTheOrigin(string source, bool from) => Assert.Equal(from, SpaceHost.FromPage(source));

    /// <summary>
    /// "ready" wins over "done" when both are set. A JSON string that holds JSON is read as well.
    /// Only true booleans count, so "true" as a string or 1 gives None.
    /// </summary>
    [Theory]
    [InlineData("{\"ready\":true,\"done\":true}", SpaceMessage.Ready)]
    [InlineData("{\"done\":true}", SpaceMessage.Done)]
    [InlineData("\"{\\\"close\\\":true}\"", SpaceMessage.Close)]
    [InlineData("{\"error\":\"signed_out\"}", SpaceMessage.SignedOut)]
    [InlineData("{\"error\":\"boom\"}", SpaceMessage.Error)]
    [InlineData("{\"done\":\"true\",\"close\":1}", SpaceMessage.None)]
    [InlineData("[1]", SpaceMessage.None)]
    [InlineData("not json", SpaceMessage.None)]
    [InlineData(null, SpaceMessage.None)]
    public void ReadTakesOnlyWhatItKnows(string? json, SpaceMessage message) => Assert.Equal(message, SpaceHost.Read(json));

    /// <summary>
    /// A null problem means the settings pass. Dots and dashes are allowed in bucket names; "ab" is
    /// too short and upper case or underscores are refused. An unfilled {account} placeholder gets
    /// the same message as http.
    /// </summary>
    [Theory]
    [InlineData("https://s3.us-east-1.amazonaws.com", "us-east-1", "my.bucket-1", "k", "s", null)]
    [InlineData("http://s3.example.com", "auto", "bucket", "k", "s", "The endpoint must be an https:// address.")]
    [InlineData("https://{account}.r2.example.com", "auto", "bucket", "k", "s", "The endpoint must be an https:// address.")]
    [InlineData("https://s3.example.com", " ", "bucket", "k", "s", "Fill in the region (auto for R2 and Google Cloud Storage).")]
    [InlineData("https://s3.example.com", "auto", "ab", "k", "s", "The bucket name is 3-63 lower-case letters, digits, dots or dashes.")]
    [InlineData("https://s3.example.com", "auto", "My_Bucket", "k", "s", "The bucket name is 3-63 lower-case letters, digits, dots or dashes.")]
    [InlineData("https://s3.example.com", "auto", "bucket", "k", " ", "Fill in the access key id and the secret.")]
    public void OwnBucketProblem(string endpoint, string region, string bucket, string keyId, string secret, string? problem)
        => Assert.Equal(problem, OwnBucket.Problem(endpoint, region, bucket, keyId, secret));

    [Fact]
    public void OwnBucketAndProviders()
    {
        // Every field is trimmed and the endpoint loses its trailing slash before the key and the
        // description are built.
        var own = OwnBucket.From("wasabi", " https://s3.eu-central-1.wasabisys.com/ ", " eu-central-1 ", " photos ", " AK ", " SK ");
        Assert.Equal(new S3Key("https://s3.eu-central-1.wasabisys.com", "photos", "AK", "SK", "eu-central-1"), own.Key);
        Assert.Equal("photos on s3.eu-central-1.wasabisys.com", own.Where);
        Assert.Equal("b2", S3Provider.Find("b2").Id);
        // An unknown provider id falls back to "other".
        Assert.Equal("other", S3Provider.Find("nope").Id);
        Assert.Equal("https://s3.eu-central-1.wasabisys.com", S3Provider.Find("wasabi").EndpointFor(" eu-central-1 "));
        // R2 and "other" give no endpoint from a region, so the user must enter one.
        Assert.Null(S3Provider.Find("r2").EndpointFor("auto"));
        Assert.Null(S3Provider.Find("other").EndpointFor("us-east-1"));
    }

    [Fact]
    public void RecycleBinRestorePutsBackWhatWasAskedSince()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var bin = Path.Combine(dir, "bin");
        Directory.CreateDirectory(bin);
        Directory.CreateDirectory(Path.Combine(dir, "home"));
        var since = DateTime.UtcNow.AddHours(-1);
        string Home(string name) => Path.Combine(dir, "home", name);
        void Deleted(string suffix, string original, int minutes, string? text)
        {
            var path = Encoding.Unicode.GetBytes(original + "\0");
            File.WriteAllBytes(Path.Combine(bin, "$I" + suffix), [.. BitConverter.GetBytes(2L), .. BitConverter.GetBytes(9L),
                .. BitConverter.GetBytes(since.AddMinutes(minutes).ToFileTimeUtc()), .. BitConverter.GetBytes(path.Length / 2), .. path]);
            var item = Path.Combine(bin, "$R" + suffix);
            if (text is not null) File.WriteAllText(item, text);
            else File.WriteAllText(Path.Combine(Directory.CreateDirectory(item).FullName, "inner.txt"), "in");
        }
        try
        {
            // Two deletions of a.jpg, at since+10 and since+20 minutes, so the restore must choose
            // the newer one.
            Deleted("A1.jpg", Home("a.jpg"), 10, "older a");
            Deleted("A2.jpg", Home("a.jpg"), 20, "newer a");
            // Deleted five minutes before since, so it is too old to restore.
            Deleted("B1.jpg", Home("b.jpg"), -5, "b");
            Deleted("C1", Home("sub/c"), 5, null);
            Deleted("D1.jpg", Home("d.jpg"), 5, "d");
            Deleted("E1.jpg", Home("e.jpg"), 5, "e");
            // A file already at e.jpg, so its recycled copy must not overwrite it.
            File.WriteAllText(Home("e.jpg"), "standing");

            // The missing "none" bin is passed first to show an absent folder is tolerated.
            // "A.JPG" shows asked paths match case-insensitively.
            var back = RecycleBin.Restore([Path.Combine(dir, "none"), bin],
                [Home("A.JPG"), Home("b.jpg"), Home("sub/c"), Home("e.jpg")], since);

            // The result uses the recorded path's casing, and the folder is restored under a sub
            // folder that did not exist.
            Assert.Equal([Home("a.jpg"), Home("sub/c")], back);
            Assert.Equal("newer a", File.ReadAllText(Home("a.jpg")));
            Assert.Equal("in", File.ReadAllText(Path.Combine(Home("sub/c"), "inner.txt")));
            Assert.Equal("standing", File.ReadAllText(Home("e.jpg")));
            Assert.False(File.Exists(Home("b.jpg")) || File.Exists(Home("d.jpg")));
            // Only the restored pairs (A2 and C1) leave the bin; the older a.jpg copy and every
            // skipped item stay.
            Assert.Equal(["$IA1.jpg", "$IB1.jpg", "$ID1.jpg", "$IE1.jpg", "$RA1.jpg", "$RB1.jpg", "$RD1.jpg", "$RE1.jpg"],
                Directory.GetFileSystemEntries(bin).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
        finally { Directory.Delete(dir, true); }
    }
}
