// Stands in for the archive service that Zenvador.Core.Archive.IxtezaClient talks to: a sign-in (device
// link) and billing service that cannot be had here. It serves the same endpoints on 127.0.0.1 only and
// keeps its state (links, tokens, accounts) for real. Billing answers unpaid until a test calls MarkPaid.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Zenvador.Stubs;

/// <summary>
/// The archive service's HTTP API on a free loopback port: device links approved or declined at their
/// verify page, plans, archive status, checkout, the archive key (on the S3 server given) and sign-out.
/// </summary>
public sealed class ArchiveService : IDisposable
{
    sealed class Link(string deviceCode, string userCode, DateTime until)
    {
        public string DeviceCode { get; } = deviceCode;
        public string UserCode { get; } = userCode;
        public DateTime Until { get; } = until;
        public string? Decision { get; set; }
        public string? Email { get; set; }
    }

    sealed class Account
    {
        public bool Paid { get; set; }
        public string? Plan { get; set; }
        public string? Bucket { get; set; }
        public List<string> Checkouts { get; } = [];
    }

    static readonly (string Id, string Name, long Bytes)[] Catalogue =
        [("archive-250", "Archive 250 GB", 250L << 30), ("archive-2t", "Archive 2 TB", 2L << 40)];

    readonly HttpListener _listener = new();
    readonly object _lock = new();
    readonly List<Link> _links = [];
    readonly Dictionary<string, string> _tokens = [];
    readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly string _s3Endpoint;
    readonly string _bucket;

    /// <summary>Starts serving; a paid account's archive key is for <paramref name="bucket"/> at <paramref name="s3Endpoint"/>.</summary>
    public ArchiveService(string s3Endpoint, string bucket)
    {
        _s3Endpoint = s3Endpoint;
        _bucket = bucket;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Serve();
    }

    /// <summary>The base address to hand the client as its api.</summary>
    public string Url { get; }

    /// <summary>How long a new device link stays open.</summary>
    public int LinkSeconds { get; set; } = 600;

    /// <summary>The test's own word that this account paid for <paramref name="plan"/>.</summary>
    public void MarkPaid(string email, string plan)
    {
        lock (_lock)
        {
            var account = AccountFor(email);
            account.Paid = true;
            account.Plan = plan;
        }
    }

    public void Dispose() => _listener.Close();

    Account AccountFor(string email) =>
        _accounts.TryGetValue(email, out var a) ? a : _accounts[email] = new Account();

    static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var body = new StreamReader(request.InputStream).ReadToEnd();
        (int Status, string? Text, string Type) answer;
        lock (_lock)
        {
            answer = Route(request.HttpMethod, request.Url!.AbsolutePath, request.QueryString["code"], body,
                request.Headers["Authorization"]);
        }
        var response = context.Response;
        response.StatusCode = answer.Status;
        var bytes = Encoding.UTF8.GetBytes(answer.Text ?? "");
        response.ContentType = answer.Type;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    static (int, string?, string) Json(int status, object? value) =>
        (status, JsonSerializer.Serialize(value), "application/json");

    static (int, string?, string) Detail(int status, string detail) => Json(status, new { detail });

    static (int, string?, string) Html(int status, string body) =>
        (status, $"<!doctype html><html><body>{body}</body></html>", "text/html; charset=utf-8");

    (int, string?, string) Route(string method, string path, string? code, string body, string? authorization)
    {
        switch (method, path)
        {
            case ("POST", "/api/desktop/link/start"):
            {
                var link = new Link(Random(16), Random(4).ToUpperInvariant(), DateTime.UtcNow.AddSeconds(LinkSeconds));
                _links.Add(link);
                return Json(200, new
                {
                    device_code = link.DeviceCode, user_code = link.UserCode,
                    verify_url = $"{Url}/link?code={link.UserCode}", interval = 1, expires_in = LinkSeconds,
                });
            }
            case ("POST", "/api/desktop/link/poll"):
            {
                var deviceCode = JsonNode.Parse(body)?["device_code"]?.GetValue<string>();
                var link = _links.FirstOrDefault(l => l.DeviceCode == deviceCode);
                if (link is null) return Detail(400, "Unknown device code.");
                if (link.Decision == "decline") return Detail(403, "The link was declined.");
                if (link.Decision == "approve")
                {
                    // A device code is good for one token.
                    _links.Remove(link);
                    var token = Random(24);
                    _tokens[token] = link.Email!;
                    return Json(200, new { token, email = link.Email });
                }
                return DateTime.UtcNow > link.Until ? Detail(410, "The link expired.") : Detail(202, "authorization_pending");
            }
            case ("GET", "/link"):
            {
                var link = Open(code);
                return link is null
                    ? Html(404, "<p>This link is not open.</p>")
                    : Html(200, $"<h1>Sign in Zenvador</h1><p>Code {link.UserCode}</p><form method=\"post\" action=\"/link\">"
                        + $"<input type=\"hidden\" name=\"code\" value=\"{link.UserCode}\"><input name=\"email\" type=\"email\">"
                        + "<button name=\"decision\" value=\"approve\">Approve</button>"
                        + "<button name=\"decision\" value=\"decline\">Decline</button></form>");
            }
            case ("POST", "/link"):
            {
                var form = HttpUtility.ParseQueryString(body);
                var link = Open(form["code"]);
                var decision = form["decision"];
                if (link is null) return Html(404, "<p>This link is not open.</p>");
                if (decision is not ("approve" or "decline") || decision == "approve" && string.IsNullOrWhiteSpace(form["email"]))
                    return Html(400, "<p>Give your email and approve, or decline.</p>");
                link.Decision = decision;
                link.Email = form["email"]?.Trim();
                return Html(200, decision == "approve" ? "<p>Approved. Go back to Zenvador.</p>" : "<p>Declined.</p>");
            }
            case ("GET", "/api/plans"):
                return Json(200, new { plans = Catalogue.Select(p => new { id = p.Id, name = p.Name, storage_bytes = p.Bytes }) });
        }

        var email = authorization is { } a && a.StartsWith("Bearer ") && _tokens.TryGetValue(a[7..], out var e) ? e : null;
        if (path.StartsWith("/api/") && email is null) return Detail(401, "Signed out.");
        switch (method, path)
        {
            case ("GET", "/api/desktop/archive"):
            {
                var account = AccountFor(email!);
                return Json(200, new
                {
                    plan = account.Plan, card_on_file = account.Paid,
                    bucket = account.Bucket is null ? null : new { name = account.Bucket },
                });
            }
            case ("POST", "/api/billing/checkout"):
            {
                var plan = JsonNode.Parse(body)?["plan"]?.GetValue<string>();
                if (!Catalogue.Any(p => p.Id == plan)) return Detail(400, "Unknown plan.");
                var session = Random(8);
                AccountFor(email!).Checkouts.Add(session);
                return Json(200, new { checkout_url = $"{Url}/checkout/{session}" });
            }
            case ("POST", "/api/desktop/archive"):
            {
                var account = AccountFor(email!);
                if (!account.Paid) return Detail(402, "The archive needs a paid plan.");
                account.Bucket = _bucket;
                var keyId = "AK" + Random(8).ToUpperInvariant();
                return Json(200, new
                {
                    bucket = new { name = _bucket },
                    key = new { endpoint = _s3Endpoint, access_key_id = keyId, secret_access_key = Random(20), region = "us-east-1" },
                });
            }
            case ("DELETE", "/api/desktop/token"):
                _tokens.Remove(authorization![7..]);
                return (204, null, "application/json");
        }
        // The stub's checkout page takes no payment and never sets Paid, so POST
        // /api/desktop/archive keeps answering 402 until MarkPaid is called, whereas a real
        // checkout charges the account.
        return path.StartsWith("/checkout/") && _accounts.Values.Any(x => x.Checkouts.Contains(path[10..]))
            ? Html(200, "<p>Payment is not taken here; the account stays unpaid.</p>")
            : Detail(404, "Not found.");
    }

    Link? Open(string? userCode) =>
        _links.FirstOrDefault(l => l.UserCode == userCode && l.Decision is null && DateTime.UtcNow <= l.Until);
}
