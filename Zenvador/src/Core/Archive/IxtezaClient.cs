namespace Zenvador.Core.Archive;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Norvavan.Cloud;

/// <summary>
/// What the server refused, so the UI can act on the refusal not merely
/// display it.
/// </summary>
public sealed class IxtezaException : Exception
{
	/// <summary>
	/// The status decides the UI's response, so it must be the server's code as received, never
	/// remapped.
	/// </summary>
	public IxtezaException(HttpStatusCode status, string message) : base(message) => Status = status;

	/// <summary>The HTTP status, carried through.</summary>
	public HttpStatusCode Status { get; }

	/// <summary>True exactly when the user must be sent to a checkout.</summary>
	public bool NeedsPayment => Status == HttpStatusCode.PaymentRequired;

	/// <summary>True exactly when this device is signed out, and must sign in again.</summary>
	public bool SignedOut => Status == HttpStatusCode.Unauthorized;
}

/// <summary>
/// This device's conversation with the archive service: signing in by a
/// device link, reading the plan, reaching a checkout, and getting the
/// archive's storage key.
/// </summary>
public sealed class IxtezaClient
{
	/// <summary>The public face; every endpoint is here.</summary>
	public const string Api = "https://api.cloudarchive.example";

	private HttpClient http;
	private string api;

	/// <summary>
	/// The base may end in a slash; Req trims it before adding each path.
	/// </summary>
	public IxtezaClient(HttpClient http, string api = Api)
	{
		this.http = http;
		this.api = api;
	}

	/// <summary>The desktop token from sign-in, carried by every request thereafter.</summary>
	public string? Token { get; set; }

	/// <summary>
	/// Builds a request at <paramref name="path"/>, authenticated when a
	/// token is held.
	/// </summary>
	private HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
	{
		// Paths all begin with a slash, so trimming the base's trailing slash avoids a doubled
		// one.
		HttpRequestMessage r = new(m, api.TrimEnd('/') + path);
		// With no token the request goes unauthenticated, which is what link start, poll and the
		// plan catalogue rely on.
		if (Token != null) {
			r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
		}
		if (body != null) {
			r.Content = JsonContent.Create(body);
		}
		return r;
	}

	/// <summary>Sends, and turns a refusal into a <see cref="IxtezaException"/> carrying the server's own <c>detail</c>.</summary>
	private async Task<JsonElement> Send(HttpRequestMessage req, CancellationToken ct)
	{
		// The request is disposed here, so a caller must not reuse or send it again.
		using (req)
		using (HttpResponseMessage res = await http.SendAsync(req, ct)) {
			string text = await res.Content.ReadAsStringAsync(ct);
			if (!res.IsSuccessStatusCode) {
				// Falls back from the server's detail to the reason phrase, then to "error", so
				// the message is never null.
				throw new IxtezaException(res.StatusCode, Detail(text) ?? res.ReasonPhrase ?? "error");
			}
			// An empty body yields a default element (ValueKind Undefined); callers that read
			// properties from it will throw. Clone keeps the root valid after the document goes
			// out of scope.
			if (text.Length == 0) return default;
			using JsonDocument doc = JsonDocument.Parse(text);
			return doc.RootElement.Clone();
		}
	}

	/// <summary>The <c>{"detail": ...}</c> body's detail, when there is one.</summary>
	private static string? Detail(string text)
	{
		try {
			// A non-JSON body throws JsonException; a non-object root throws
			// InvalidOperationException; an absent key throws KeyNotFoundException. All three mean
			// "no detail".
			using JsonDocument doc = JsonDocument.Parse(text);
			// ToString keeps a non-string detail readable, for example an array of field errors.
			return doc.RootElement.GetProperty("detail").ToString();
		}
		catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) {
			return null;
		}
	}

	/// <summary>Opens a link and returns what this device should wait on. Unauthenticated on purpose - the device has nothing to offer yet.</summary>
	public async Task<LinkStart> StartLink(string device, CancellationToken ct = default)
	{
		JsonElement element = await Send(Req(HttpMethod.Post, "/api/desktop/link/start", new { client = "zenvador", device }), ct);
		return JsonSerializer.Deserialize<LinkStart>(element)!;
	}

	/// <summary>
	/// One poll of an open link.
	///
	/// HTTP 202 means still waiting - the RFC 8628 "not yet" - and is
	/// the common answer, returned as a state rather than thrown.
	/// </summary>
	public async Task<LinkPoll> Poll(string deviceCode, CancellationToken ct = default)
	{
		using HttpRequestMessage req = Req(HttpMethod.Post, "/api/desktop/link/poll", new { device_code = deviceCode });
		using HttpResponseMessage res = await http.SendAsync(req, ct);
		// Waiting, declined and expired are expected outcomes of polling, so they return before
		// any body is read.
		switch (res.StatusCode) {
			case HttpStatusCode.Accepted:
				return new LinkPoll(LinkState.Waiting, null, null);
			case HttpStatusCode.Forbidden:
				return new LinkPoll(LinkState.Declined, null, null);
			case HttpStatusCode.Gone:
				return new LinkPoll(LinkState.Expired, null, null);
			default:
				// Any other status, success or not, is read and parsed here.
				string text = await res.Content.ReadAsStringAsync(ct);
				if (!res.IsSuccessStatusCode) {
					throw new IxtezaException(res.StatusCode, Detail(text) ?? "sign-in failed");
				}
				// A success without a "token" property throws KeyNotFoundException rather than
				// approving with no token.
				using (JsonDocument doc = JsonDocument.Parse(text)) {
					JsonElement element = doc.RootElement;
					return new LinkPoll(
						LinkState.Approved,
						element.GetProperty("token").GetString(),
						element.TryGetProperty("email", out JsonElement e) ? e.GetString() : null);
				}
		}
	}

	/// <summary>
	/// Polls until the link resolves, at the server's pace and no faster,
	/// and for its stated lifetime.
	/// </summary>
	public async Task<LinkPoll> WaitForApproval(LinkStart start, CancellationToken ct = default)
	{
		// The deadline is taken before the first delay, so the whole wait spans the stated
		// lifetime.
		DateTime until = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
		while (DateTime.UtcNow < until) {
			// Math.Max keeps a zero or negative interval from becoming a busy loop; for example an
			// interval of 0 polls once a second.
			await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, start.Interval)), ct);
			// A declined or expired answer ends the loop at once; only Waiting keeps it going.
			LinkPoll p = await Poll(start.DeviceCode, ct);
			if (p.State != LinkState.Waiting) {
				return p;
			}
		}
		// Reached when the deadline passes while the server still answers 202.
		return new LinkPoll(LinkState.Expired, null, null);
	}

	/// <summary>The catalogue. No token needed, so it loads before sign-in.</summary>
	public async Task<List<Plan>> Plans(CancellationToken ct = default)
	{
		JsonElement r = await Send(Req(HttpMethod.Get, "/api/plans"), ct);
		// Accepts either a bare array or an object wrapping it under "plans".
		return JsonSerializer.Deserialize<List<Plan>>(r.ValueKind == JsonValueKind.Array ? r : r.GetProperty("plans"))
			?? new List<Plan>();
	}

	/// <summary>This device's plan, its card on file, and which bucket holds its archive.</summary>
	public async Task<ArchiveStatus> Archive(CancellationToken ct = default)
	{
		JsonElement r = await Send(Req(HttpMethod.Get, "/api/desktop/archive"), ct);
		// The bucket may be an object with a name or a plain string; any other shape gives null.
		string? bucket = r.TryGetProperty("bucket", out JsonElement b) && b.ValueKind == JsonValueKind.Object
			? b.GetProperty("name").GetString()
			: (b.ValueKind == JsonValueKind.String ? b.GetString() : null);
		// A card counts as on file only for a literal JSON true; a missing or non-boolean value is
		// false.
		return new ArchiveStatus(
			r.TryGetProperty("plan", out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null,
			r.TryGetProperty("card_on_file", out JsonElement c) && c.ValueKind == JsonValueKind.True,
			bucket);
	}

	/// <summary>
	/// Opens a checkout for <paramref name="plan"/> and returns the URL to open.
	/// This is where a payment-required refusal sends the user.
	/// </summary>
	public async Task<string> Checkout(string plan, CancellationToken ct = default)
	{
		JsonElement r = await Send(Req(HttpMethod.Post, "/api/billing/checkout", new { plan }), ct);
		// A success without "checkout_url" throws KeyNotFoundException.
		return r.GetProperty("checkout_url").GetString()!;
	}

	/// <summary>
	/// Gets this device's archive bucket and the key to reach it.
	/// </summary>
	public async Task<S3Key> CreateArchiveKey(CancellationToken ct = default)
	{
		// A 402 refusal here carries NeedsPayment, which the UI answers with Checkout.
		JsonElement r = await Send(Req(HttpMethod.Post, "/api/desktop/archive", new { device = "zenvador", provider = "us" }), ct);
		JsonElement b = r.GetProperty("bucket");
		// Credentials may sit under "key" or at the top level; Str checks the nested place first.
		JsonElement k = r.TryGetProperty("key", out JsonElement key) ? key : r;
		return new S3Key(
			Str(r, k, "endpoint") ?? "https://s3.cloudarchive.example",
			b.ValueKind == JsonValueKind.Object ? b.GetProperty("name").GetString() : b.GetString(),
			Str(r, k, "access_key_id"),
			Str(r, k, "secret_access_key"),
			Str(r, k, "region") ?? "auto");
	}

	/// <summary>Reads a string from either of two places, since the server's shape has varied.</summary>
	private static string? Str(JsonElement a, JsonElement b, string name)
		=> b.TryGetProperty(name, out JsonElement e) || a.TryGetProperty(name, out e) ? e.GetString() : null;

	/// <summary>
	/// Revokes this device - <c>DELETE /api/desktop/token</c> - rather
	/// than merely forgetting the token locally, which would leave a live
	/// credential on the server with nothing holding it.
	/// </summary>
	public async Task SignOut(CancellationToken ct = default)
	{
		// Only once this succeeds can the local token be dropped without stranding a live one.
		await Send(Req(HttpMethod.Delete, "/api/desktop/token"), ct);
	}
}
