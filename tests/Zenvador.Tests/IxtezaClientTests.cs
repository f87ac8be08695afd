/*
 * Tests IxtezaClient against an ArchiveService stub backed by the shared S3 test server. It covers
 * device linking through a browser approval page, plans, checkout and archive key issue. Decide
 * plays the person's part by scraping the verify page's form with regexes and posting it.
 */
using System.Net;
using System.Text.RegularExpressions;
using Zenvador.Core.Archive;
using Zenvador.Stubs;

namespace Zenvador.Tests;

[Collection("moto")]
public sealed class IxtezaClientTests(MotoServer moto) : IDisposable
{
    readonly HttpClient _http = new();

    public void Dispose() => _http.Dispose();

    /// <summary>What a person does in the browser: opens the verify page and presses a button of its form.</summary>
    async Task Decide(LinkStart start, string decision, string email)
    {
        var page = await _http.GetStringAsync(start.VerifyUrl);
        Assert.Contains(start.UserCode, page);
        // The form's action is resolved against the verify URL, so a relative action still works.
        var action = new Uri(new Uri(start.VerifyUrl), Regex.Match(page, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        // The hidden inputs carry the page's own fields, and email and decision are added on top.
        var fields = Regex.Matches(page, "<input type=\"hidden\" name=\"(\\w+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        fields["email"] = email;
        fields["decision"] = decision;
        (await _http.PostAsync(action, new FormUrlEncodedContent(fields))).EnsureSuccessStatusCode();
    }

    [Theory]
    [InlineData("approve", LinkState.Approved)]
    [InlineData("decline", LinkState.Declined)]
    [InlineData(null, LinkState.Expired)]
    public async Task LinkEndsAsThePersonChose(string? decision, LinkState state)
    {
        // With no decision the link must expire, so its lifetime drops to one second; otherwise 60
        // seconds leaves time to decide.
        using var service = new ArchiveService(moto.Endpoint, "unused") { LinkSeconds = decision is null ? 1 : 60 };
        // This base URL ends with a slash and the one in the other test does not, so both forms
        // are exercised.
        var client = new IxtezaClient(_http, service.Url + "/");
        var start = await client.StartLink("Desk PC");
        Assert.Equal(LinkState.Waiting, (await client.Poll(start.DeviceCode)).State);
        if (decision is not null) await Decide(start, decision, "ana@example.com");

        // The final poll must match the case: only an approved link carries the email and a
        // non-empty token.
        var poll = await client.WaitForApproval(start);
        Assert.Equal(state, poll.State);
        Assert.Equal(decision == "approve" ? "ana@example.com" : null, poll.Email);
        Assert.Equal(decision == "approve", poll.Token is { Length: > 0 });
        if (decision is null) Assert.Equal(LinkState.Expired, (await client.Poll(start.DeviceCode)).State);
    }

    [Fact]
    public async Task ArchiveKeyOnlyOncePaidAndNothingAfterSignOut()
    {
        var bucket = moto.NewBucket();
        using var service = new ArchiveService(moto.Endpoint, bucket);
        var client = new IxtezaClient(_http, service.Url);
        var plans = await client.Plans();
        Assert.NotEmpty(plans);
        Assert.All(plans, p => Assert.True(p.StorageBytes > 0 && p.Name.Length > 0));
        // Before linking, Archive fails as signed out.
        Assert.True((await Assert.ThrowsAsync<IxtezaException>(() => client.Archive())).SignedOut);

        var start = await client.StartLink("Desk PC");
        await Decide(start, "approve", "bo@example.com");
        // The token from the approving poll signs the client in.
        client.Token = (await client.Poll(start.DeviceCode)).Token;
        // Signed in but unpaid: no plan, not active, no bucket, and key creation asks for payment.
        Assert.Equal(new ArchiveStatus(null, false, null), await client.Archive());
        var unpaid = await Assert.ThrowsAsync<IxtezaException>(() => client.CreateArchiveKey());
        Assert.Equal((true, "The archive needs a paid plan."), (unpaid.NeedsPayment, unpaid.Message));
        // Checkout returns a URL under the service, and an unknown plan is a 400. Starting
        // checkout does not by itself count as paid.
        Assert.StartsWith(service.Url + "/checkout/", await client.Checkout(plans[0].Id));
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<IxtezaException>(() => client.Checkout("none"))).Status);
        Assert.True((await Assert.ThrowsAsync<IxtezaException>(() => client.CreateArchiveKey())).NeedsPayment);

        // Once the plan is marked paid, the key points at the test server and the service's
        // bucket, passes StoreCheck, and the status shows the plan as active.
        service.MarkPaid("bo@example.com", plans[0].Id);
        var key = await client.CreateArchiveKey();
        Assert.Equal((moto.Endpoint, bucket), (key.Endpoint, key.Bucket));
        Assert.Null(await StoreCheck.Test(new S3Client(key, _http)));
        Assert.Equal(new ArchiveStatus(plans[0].Id, true, bucket), await client.Archive());

        // After SignOut, both calls fail as signed out.
        await client.SignOut();
        Assert.True((await Assert.ThrowsAsync<IxtezaException>(() => client.Archive())).SignedOut);
        Assert.True((await Assert.ThrowsAsync<IxtezaException>(() => client.CreateArchiveKey())).SignedOut);
    }
}
