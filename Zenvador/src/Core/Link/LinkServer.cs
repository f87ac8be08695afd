/*
 * Serves a small HTTP/1.1 JSON API over TLS on a dual-stack TCP listener. Start launches an accept
 * loop that hands each connection to Serve, which parses request heads and bodies itself and
 * passes them to Route. Device info and a two-step pairing need no credentials; pairing turns a
 * displayed code into a bearer token whose SHA-256 is stored in the senders file, and every other
 * route needs that token. Paired senders post an offer, long-poll its state until the UI calls
 * Answer, then PUT each file in strictly ordered chunks that are hashed and saved once complete.
 * Pairings and offers share _lock, whose Monitor pulses wake waiting polls, while _clients has its
 * own lock so Stop can close open connections.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvador.Core.Link;

/// <summary>The wire server: TLS on TCP (LINK.md §7, §8). A device stays paired after leaving Wi-Fi; try again when it returns (§21.7).</summary>
public sealed class LinkServer : IDisposable
{
	private LinkIdentity identity;
	private DeviceInfo me;
	private JsonFile senders;
	private DirSink sink;
	private ILinkEvents events;
	private readonly object _lock = new object();
	/// <summary>
	/// Pending pairings keyed by pairing id. Expired entries are swept only when a new pairing
	/// starts; an entry is also removed on success, or on a confirm that comes after expiry or with
	/// no tries left.
	/// </summary>
	private readonly Dictionary<string, PairingState> _pairings = new();
	/// <summary>
	/// Offers keyed by offer id and shared by every connection. State changes happen under _lock
	/// and are followed by PulseAll wherever a blocked Wait must see them.
	/// </summary>
	private readonly Dictionary<string, Offer> _offers = new();
	/// <summary>
	/// Open connections, locked on the set itself rather than on _lock. Stop disposes them all, and
	/// Serve removes each one as it ends.
	/// </summary>
	private readonly HashSet<TcpClient> _clients = new();

	public LinkServer(LinkIdentity identity, DeviceInfo me, JsonFile senders, DirSink sink, ILinkEvents events) { this.identity = identity; this.me = me; this.senders = senders; this.sink = sink; this.events = events; }
	private TcpListener? _listener;
	/// <summary>
	/// This is 0 before Start and after Stop, because _listener is then null.
	/// </summary>
	public int Port => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

	/// <summary>This device as shown to others; fp always from the certificate.</summary>
	public DeviceInfo Me => me with { Fp = identity.Fp };
	/// <summary>TXT for the _zenvador-link._tcp record — v for discovery, the rest is FYI (LINK.md §8.1).</summary>
	public Dictionary<string, string> Txt() => new()
	{ ["v"] = ZenvadorLink.V.ToString(), ["id"] = identity.Id, ["fp"] = identity.Fp, ["name"] = me.Name, ["os"] = me.Os, ["app"] = me.App };

	public int Start(int port = 0)
	{
		// IPv6Any with DualMode accepts IPv6 and IPv4-mapped clients on one socket. Port 0 asks
		// the OS for a free port, and Start returns the port it got.
		TcpListener l = new TcpListener(IPAddress.IPv6Any, port);
		l.Server.DualMode = true;
		l.Start();
		_listener = l;
		// The loop runs in the background and ends when Stop makes AcceptTcpClientAsync throw.
		Task.Run(() => AcceptLoop(l));
		return Port;
	}

	public void Stop()
	{
		_listener?.Stop();
		_listener = null;
		// Disposing a client makes its Serve fail with an IO or disposed error. Serve swallows
		// that error and removes the client from the set.
		lock (_clients) { foreach (TcpClient c in _clients) c.Dispose(); _clients.Clear(); }
	}

	public void Dispose() => Stop();

	/// <summary>The UI answers here. Re-sending the same answer is fine; the first one wins.</summary>
	public void Answer(string offerId, bool accept)
	{
		lock (_lock)
		{
			if (!_offers.TryGetValue(offerId, out Offer? o)) return;
			// Only a pending offer changes, so an answer that arrives after accept, decline,
			// expiry or cancel does nothing.
			if (o.State == "pending") o.State = accept ? "accepted" : "declined";
			// Wakes any Wait blocked on an offer, so the sender's long poll returns the new state
			// at once.
			Monitor.PulseAll(_lock);
		}
	}

	public void Cancel(string offerId)
	{
		// Only the lookup is locked here. The private Cancel takes the lock again itself, then
		// deletes part files and raises its event outside the lock.
		Offer? o; lock (_lock) _offers.TryGetValue(offerId, out o);
		if (o != null) Cancel(o);
	}

	/// <summary>
	/// Removes every stored token hash whose entry carries this id, so every token the device got
	/// from repeated pairings is dropped.
	/// </summary>
	public void ForgetSender(string id) => senders.Update(all =>
	{ foreach (string k in all.Where(kv => DeviceInfo.Str(kv.Value as JsonObject, "id") == id).Select(kv => kv.Key).ToList()) all.Remove(k); });

	/// <summary>
	/// A device that paired more than once has several token entries; DistinctBy keeps the first
	/// entry for each id.
	/// </summary>
	public List<DeviceInfo> PairedSenders() => senders.Read().Select(kv => DeviceInfo.From(kv.Value as JsonObject)).DistinctBy(d => d.Id).ToList();

	// ---- connection handling -----------------------------------------------

	private async Task AcceptLoop(TcpListener l)
	{
		while (true)
		{
			TcpClient c;
			// Stop disposes the listener, which shows up here as one of these exceptions and ends
			// the loop.
			try { c = await l.AcceptTcpClientAsync(); }
			catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
			lock (_clients) _clients.Add(c);
			// Each connection is served on its own task, so a slow client does not hold up
			// accepting others.
			Task.Run(() => Serve(c));
		}
	}

	private async Task Serve(TcpClient c)
	{
		try
		{
			// The timeout applies to the synchronous reads that ReadHead and ReadAtLeast make
			// through the streams. An idle keep-alive connection therefore fails after two minutes
			// and is closed.
			c.ReceiveTimeout = 120_000;
			SslStream ssl = new SslStream(c.GetStream(), false);
			try
			{
				// No client certificate is requested. Senders prove themselves later with a bearer
				// token, and pairing proofs bind to this certificate's fingerprint instead.
				await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
				{
					ServerCertificate = identity.Certificate,
					EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
					ClientCertificateRequired = false
				});
				// ReadHead reads one byte at a time, and the buffer keeps each of those reads from
				// going to TLS separately. Body reads must use this same input rather than ssl, or
				// the bytes already buffered would be lost.
				Stream input = new BufferedStream(ssl, 65536);
				// Keep-alive loop with one request per pass. It stops when the peer closes, asks
				// to close, or sends something that leaves the stream position unknown.
				while (true)
				{
					string? head = ReadHead(input);
					if (head == null) break;
					string[] lines = head.Split("\r\n");
					// Splits into method, target and version, e.g. 'PUT /v1/offers/ab12/files/0
					// HTTP/1.1' gives three parts. The version is not checked.
					string[] req = lines[0].Split(' ');
					if (req.Length < 3)
					{
						Write(ssl, Err(400, "bad_request", "request line"));
						// A bad prefix leaves an unknown tail; close after the answer.
						break;
					}

					Dictionary<string, string> h = new();
					foreach (string hl in lines.Skip(1))
					{
						int i = hl.IndexOf(':');
						// Header names are lowercased, and a repeated name keeps its last value.
						// Lines with no colon, or starting with one, are ignored.
						if (i > 0) h[hl[..i].Trim().ToLowerInvariant()] = hl[(i + 1)..].Trim();
					}
					// Chunked bodies are refused and the connection is closed, since only
					// Content-Length framing is read.
					if (h.ContainsKey("transfer-encoding")) { Write(ssl, Err(411, "length_required", "")); break; }
					// A missing or unparsable Content-Length counts as no body.
					long n = h.TryGetValue("content-length", out string? cl) && long.TryParse(cl, out long v) ? v : 0;
					if (n > ZenvadorLink.MaxChunk) { Write(ssl, Err(413, "too_big", "chunk over 16 MiB")); break; }
					byte[] body = new byte[n];
					// A short read means the peer closed mid-body, so the connection ends without
					// a reply.
					if (n > 0 && input.ReadAtLeast(body, (int)n) < n) break;

					string path = req[1];
					int q = path.IndexOf('?');
					Dictionary<string, string> query = new();
					// Pairs without '=' are dropped. The first '=' splits key from value, both are
					// percent-decoded, and a repeated key keeps its later value.
					if (q >= 0)
						foreach (string pair in path[(q + 1)..].Split('&').Where(s => s.Contains('=')))
							query[Uri.UnescapeDataString(pair[..pair.IndexOf('=')])] = Uri.UnescapeDataString(pair[(pair.IndexOf('=') + 1)..]);
					Reply rep;
					// Parse and format errors from handlers become 400 replies and the connection
					// stays open, since the whole body was already read.
					try { rep = Route(new Request(req[0], q >= 0 ? path[..q] : path, query, h, body)); }
					catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { rep = Err(400, "bad_request", ex.Message); }
					Write(ssl, rep);
					if (h.TryGetValue("connection", out string? cn) && cn.Equals("close", StringComparison.OrdinalIgnoreCase)) break;
				}
			}
			finally { await ssl.DisposeAsync(); }
		}
		catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or SocketException or ObjectDisposedException) { }
		finally { lock (_clients) _clients.Remove(c); c.Dispose(); }
	}

	/// <summary>One HTTP head, reading byte by byte. App-sized things are small and the TLS stream is buffered above us (§8.3).</summary>
	private static string? ReadHead(Stream input)
	{
		// w holds the last four bytes read, so the head ends at the first blank line: after the
		// bytes CR LF CR LF, w equals 0x0D0A0D0A.
		MemoryStream m = new MemoryStream();
		uint w = 0;
		while (true)
		{
			int b = input.ReadByte();
			// End of stream before a full head, including a clean close between requests, returns
			// null and Serve stops.
			if (b < 0) return null;
			m.WriteByte((byte)b);
			w = (w << 8) | (byte)b;
			if (w == 0x0D0A0D0Au) break;
			// A head over 16 KiB also returns null, which closes the connection without a reply.
			if (m.Length > 16 * 1024) return null; // not worth tracking
		}
		// Latin1 maps each byte to one char, so header bytes survive unchanged. The slice drops
		// the closing CR LF CR LF.
		string s = Encoding.Latin1.GetString(m.GetBuffer(), 0, (int)m.Length);
		return s[..^4];
	}

	private static void Write(Stream out_, Reply r)
	{
		byte[] body = Encoding.UTF8.GetBytes(r.Json.ToJsonString());
		// Every reply is JSON with an exact Content-Length, which lets the peer keep using the
		// connection.
		string head = $"HTTP/1.1 {r.Status} {Reason(r.Status)}\r\nContent-Type: application/json; charset=utf-8\r\n"
			+ $"Content-Length: {body.Length}\r\nZenvador-Link: {ZenvadorLink.V}\r\n\r\n";
		out_.Write(Encoding.Latin1.GetBytes(head));
		out_.Write(body);
		out_.Flush();
	}

	/// <summary>
	/// Any status not in this table gets the generic reason text 'Status'.
	/// </summary>
	private static string Reason(int s) => s switch
	{ 200 => "OK", 201 => "Created", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 409 => "Conflict", 410 => "Gone", 411 => "Length Required", 413 => "Payload Too Large", 422 => "Unprocessable Entity", _ => "Status" };

	// ---- routes ------------------------------------------------------------

	private static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$");
	/// <summary>
	/// Matches Content-Range as 'bytes first-last/total', e.g. 'bytes 0-1048575/5000000' for a
	/// first chunk of 1 MiB.
	/// </summary>
	private static readonly Regex RangeRe = new Regex(@"^bytes (\d+)-(\d+)/(\d+)$");

	/// <summary>
	/// Error bodies always carry error and message; extra adds fields such as received or
	/// tries_left.
	/// </summary>
	private static Reply Err(int status, string code, string message = "", Action<JsonObject>? extra = null)
	{
		JsonObject o = new JsonObject { ["error"] = code, ["message"] = message };
		extra?.Invoke(o);
		return new Reply(status, o);
	}

	private Reply Route(Request r)
	{
		string[] p = r.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
		// Only paths under /v1 are routed. For example, '/v1/offers/ab12' splits into v1, offers
		// and ab12, and empty segments from doubled slashes are dropped.
		if (p.FirstOrDefault() != "v1") return Err(404, "not_found");
		string[] a = p[1..];
		if (r.Method == "GET" && a is ["info"]) return new Reply(200, Me.Json());
		if (r.Method == "POST" && a is ["pair"]) return PairStart(Json(r));
		if (r.Method == "POST" && a is ["pair", string pid, "confirm"]) return PairConfirm(pid, DeviceInfo.Str(Json(r), "proof"));
		// Everything else is for paired senders.
		DeviceInfo? who = Sender(r);
		if (who == null) return Err(401, "not_paired", "Pair first");
		if (r.Method == "POST" && a is ["offers"]) return MakeOffer(who, Json(r));
		if (a.Length >= 2 && a[0] == "offers")
		{
			Offer? o; lock (_lock) _offers.TryGetValue(a[1], out o);
			// An offer that belongs to another sender gets the same 404 as an unknown id, so the
			// reply does not tell the two cases apart.
			if (o == null || o.From.Id != who.Id) return Err(404, "no_offer");
			if (r.Method == "GET" && a.Length == 2)
			{
				// The wait is clamped to 0..25 seconds. A missing or bad value gives 0, which
				// returns an immediate snapshot.
				int w = r.Query.TryGetValue("wait", out string? ws) && int.TryParse(ws, out int wv) ? Math.Clamp(wv, 0, 25) : 0;
				return new Reply(200, Wait(o, w));
			}
			if (r.Method == "DELETE" && a.Length == 2)
			{
				Cancel(o);
				return new Reply(200, new JsonObject { ["state"] = "cancelled" });
			}
			// Matches /v1/offers/{id}/files/{n}; a non-numeric n answers 404.
			if (r.Method == "PUT" && a is [_, _, "files", { } fs])
			{
				if (!int.TryParse(fs, out int fi)) return Err(404, "not_found");
				return Chunk(o, fi, r.Headers.GetValueOrDefault("content-range", ""), r.Body);
			}
		}
		return Err(404, "not_found");
	}

	private static JsonObject Json(Request r)
	{
		string s = Encoding.UTF8.GetString(r.Body);
		// An empty or whitespace body becomes an empty object. JSON that is not an object throws
		// FormatException, which Serve turns into a 400.
		return string.IsNullOrWhiteSpace(s) ? new JsonObject() : JsonNode.Parse(s) as JsonObject ?? throw new FormatException("body is not a JSON object");
	}

	private DeviceInfo? Sender(Request r)
	{
		// The token follows 'Zenvador '. Only its SHA-256 is looked up, matching how PairConfirm
		// stores it.
		if (!r.Headers.TryGetValue("authorization", out string? a) || !a.StartsWith("Zenvador ")) return null;
		JsonObject? o = senders.Read()[ZenvadorLink.Sha256(a["Zenvador ".Length..])] as JsonObject;
		return o == null ? null : DeviceInfo.From(o);
	}

	/// <summary>
	/// Truncates to n chars and turns null into an empty string; e.g. Cap(null, 5) is empty, and a
	/// 70-char id becomes 64 chars.
	/// </summary>
	private static string Cap(string? s, int n) => s?.Length > n ? s[..n] : s ?? "";

	// ---- §7.1 pairing ------------------------------------------------------

	private Reply PairStart(JsonObject body)
	{
		string sid = Cap(DeviceInfo.Str(body, "id"), 64);
		if (sid.Length == 0) return Err(400, "bad_request", "id");
		DeviceInfo sender = new DeviceInfo(sid, Cap(DeviceInfo.Str(body, "name", "?"), 63), Cap(DeviceInfo.Str(body, "os", "?"), 16), "", "");
		// A fresh random pairing id and code are made each time. The code reaches the user only
		// through OnPairing and is not put in the reply.
		string pid = ZenvadorLink.RandomHex(8);
		string code = ZenvadorLink.Code();
		lock (_lock)
		{
			// Expired pairings are swept while the lock is held, before the new one is added.
			foreach (string k in _pairings.Where(kv => kv.Value.Until < DateTime.UtcNow).Select(kv => kv.Key).ToList()) _pairings.Remove(k);
			_pairings[pid] = new PairingState(code, sender, DateTime.UtcNow.AddSeconds(ZenvadorLink.PairSeconds));
		}
		events.OnPairing(pid, sender, code);
		return new Reply(201, new JsonObject { ["pairing"] = pid, ["expires_in"] = ZenvadorLink.PairSeconds });
	}

	private Reply PairConfirm(string pid, string proof)
	{
		string token;
		PairingState p;
		lock (_lock)
		{
			// An unknown, expired or exhausted pairing is removed and answered 410, so the sender
			// must start over.
			if (!_pairings.TryGetValue(pid, out p!) || p.Until < DateTime.UtcNow || p.Tries <= 0)
			{
				_pairings.Remove(pid);
				return Err(410, "expired", "Start pairing again");
			}
			// Bound to this receiver and this sender, so it cannot be replayed anywhere else (§7.1).
			if (!ZenvadorLink.Same(ZenvadorLink.PairProof(p.Code, pid, p.Sender.Id, identity.Fp), proof))
			{
				// Each wrong proof uses one try. Once Tries reaches zero, the next confirm falls
				// into the 410 branch.
				p.Tries--;
				int left = p.Tries;
				return Err(403, "bad_code", "Wrong code", o => o["tries_left"] = left);
			}
			// The pairing is removed before the token is made, so one code yields at most one
			// token.
			_pairings.Remove(pid);
			token = ZenvadorLink.Token();
		}
		// Only the hash is kept; acceptance is asked once here and never again (§7.1).
		senders.Update(all => all[ZenvadorLink.Sha256(token)] = new JsonObject { ["id"] = p.Sender.Id, ["name"] = p.Sender.Name, ["os"] = p.Sender.Os });
		events.OnPaired(p.Sender);
		// The returned proof is built from the code, the pairing id and the token, which lets the
		// sender check that this receiver also knew the code.
		return new Reply(200, new JsonObject { ["token"] = token, ["proof"] = ZenvadorLink.PairedProof(p.Code, pid, token) });
	}

	// ---- §7.2 offer --------------------------------------------------------

	private Reply MakeOffer(DeviceInfo who, JsonObject body)
	{
		// A missing files array counts as empty and fails the 1..1000 check.
		JsonArray fs = body["files"] as JsonArray ?? new JsonArray();
		if (fs.Count is < 1 or > 1000) return Err(400, "bad_request", "1 to 1000 files");
		List<FileState> files = new List<FileState>();
		foreach (JsonNode? f in fs)
		{
			JsonObject? o = f as JsonObject;
			// size must be a JSON integer that fits in a long; anything else becomes -1 and is
			// refused. A hash not in lowercase 64-hex form is refused too.
			long sz = o?["size"] is JsonValue v && v.TryGetValue<long>(out long lv) ? lv : -1;
			string hash = DeviceInfo.Str(o, "sha256");
			if (sz < 0 || !HexSha.IsMatch(hash)) return Err(400, "bad_request", "size or sha256");
			files.Add(new FileState(DeviceInfo.Str(o, "name"), sz, hash));
		}
		// Keeps SpareBytes free after all the files are stored; e.g. 10 GB free, 1 GB spare and
		// 9.5 GB offered is refused.
		if (sink.FreeBytes() - ZenvadorLink.SpareBytes < files.Sum(f => f.Size))
			return Err(413, "too_big", "Not enough free space");
		// A still-pending offer expires OfferSeconds from now, but only Wait notices this and
		// marks it expired.
		Offer offer = new Offer(ZenvadorLink.RandomHex(8), who, files, DateTime.UtcNow.AddSeconds(ZenvadorLink.OfferSeconds));
		lock (_lock) _offers[offer.Id] = offer;
		// The event is raised outside the lock, so the UI can call Answer from inside it without
		// blocking.
		events.OnOffer(new IncomingOffer(offer.Id, who, files.Select(f => f.Name).ToList(), files.Select(f => f.Size).ToList()));
		// State is read again after the event, since Answer may already have changed it.
		string st; lock (_lock) st = offer.State;
		return new Reply(201, new JsonObject { ["offer"] = offer.Id, ["state"] = st });
	}

	private static JsonObject View(Offer o) => new JsonObject
	{
		["state"] = o.State,
		["files"] = new JsonArray(o.Files.Select(f => (JsonNode)new JsonObject { ["received"] = f.Received, ["saved_as"] = f.SavedAs }).ToArray())
	};

	/// <summary>Hold the request up to a bound so the sender does not poll (§7.2).</summary>
	private JsonObject Wait(Offer o, int secs)
	{
		lock (_lock)
		{
			DateTime until = DateTime.UtcNow.AddSeconds(secs);
			while (o.State == "pending" && DateTime.UtcNow < until)
			{
				// Expiry is checked only while a request is waiting, so a pending offer nobody
				// polls stays pending.
				if (DateTime.UtcNow > o.Until) { o.State = "expired"; break; }
				// Each pass sleeps between 1 ms and 1 s, so expiry is noticed even when no pulse
				// arrives.
				int ms = (int)Math.Clamp((until - DateTime.UtcNow).TotalMilliseconds, 1, 1000);
				Monitor.Wait(_lock, ms);
			}
			return View(o);
		}
	}

	private void Cancel(Offer o)
	{
		// An offer already finished keeps its state, and its end is not reported twice.
		lock (_lock) { if (o.State is "done" or "declined" or "cancelled") return; o.State = "cancelled"; Monitor.PulseAll(_lock); }
		// Deletes the part file for every file index; File.Delete does nothing when a file does
		// not exist.
		for (int i = 0; i < o.Files.Count; i++) File.Delete(PartPath(o, i));
		events.OnFinished(o.Id, "cancelled");
	}

	/// <summary>
	/// Part files sit in the sink directory with a dot prefix, one per offer and file index.
	/// </summary>
	private string PartPath(Offer o, int i) => Path.Combine(sink.Dir, $".zenvador-{o.Id}-{i}.part");

	// ---- §7.4 chunks -------------------------------------------------------

	private Reply Chunk(Offer o, int i, string range, byte[] data)
	{
		if (i < 0 || i >= o.Files.Count) return Err(404, "not_found");
		FileState f = o.Files[i];
		lock (_lock)
		{
			if (o.State != "accepted") return Err(409, "not_accepted", o.State);
			long off;
			if (f.Size == 0 && range == "bytes */0" && data.Length == 0) off = 0;
			else
			{
				Match m = RangeRe.Match(range);
				if (!m.Success) return Err(400, "bad_range", range);
				long a = long.Parse(m.Groups[1].Value), b = long.Parse(m.Groups[2].Value), t = long.Parse(m.Groups[3].Value);
				// The total must equal the offered size, the length must match the body, and the
				// end must lie inside the file; e.g. 'bytes 0-99/100' with 100 bytes passes.
				if (t != f.Size || (b - a + 1) != data.Length || b >= f.Size) return Err(400, "bad_range", range);
				off = a;
			}
			long got = f.Received;
			// A file that is already saved answers 409 done with its count, so a retried last
			// chunk changes nothing.
			if (f.SavedAs != null) return Err(409, "done", "", x => x["received"] = got);
			// Strictly in order: a mismatch answers with where the file stands (LINK.md §7.4).
			if (off != f.Received) return Err(409, "out_of_order", "", x => x["received"] = got);
			Directory.CreateDirectory(sink.Dir);
			// Offset 0 recreates the part file and truncates any leftovers; later chunks append.
			using (FileStream s = new FileStream(PartPath(o, i), off > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
				s.Write(data);
			f.Received += data.Length;
		}
		events.OnProgress(o.Id, o.Files.Sum(x => x.Received), o.Files.Sum(x => x.Size));
		if (f.Received < f.Size) return new Reply(200, new JsonObject { ["received"] = f.Received });
		// Whole: verify, then rename with the collision rule (§2.6). A mismatch means wire corruption (§16.4).
		string path = PartPath(o, i);
		// On a mismatch the part file is deleted and Received is reset to 0, so the sender
		// restarts this file from offset 0.
		if (ZenvadorLink.Sha256File(path) != f.Sha256)
		{
			File.Delete(path);
			lock (_lock) f.Received = 0;
			return Err(422, "hash_mismatch", "", x => x["received"] = 0);
		}
		// CleanName cleans the offered name before Save picks the final path, which is reported
		// back as saved_as.
		string saved = sink.Save(path, CleanName.Clean(f.Name));
		bool all;
		lock (_lock)
		{
			f.SavedAs = saved;
			// The offer becomes done only when every file has a saved path, and that change wakes
			// any waiting polls.
			all = o.Files.All(x => x.SavedAs != null);
			if (all) { o.State = "done"; Monitor.PulseAll(_lock); }
		}
		events.OnSaved(o.Id, saved);
		if (all) events.OnFinished(o.Id, "done");
		return new Reply(200, new JsonObject { ["received"] = f.Received, ["saved_as"] = saved });
	}

	private sealed record Request(string Method, string Path, Dictionary<string, string> Query, Dictionary<string, string> Headers, byte[] Body);

	private sealed record Reply(int Status, JsonObject Json);

	private sealed class PairingState
	{
		public string Code; public DeviceInfo Sender; public DateTime Until; public int Tries;
		/// <summary>
		/// Tries starts at PairTries and drops by one for each wrong proof.
		/// </summary>
		public PairingState(string code, DeviceInfo sender, DateTime until) { Code = code; Sender = sender; Until = until; Tries = ZenvadorLink.PairTries; }
	}

	/// <summary>
	/// Received counts the bytes written in order; SavedAs is set once the verified file has been
	/// saved.
	/// </summary>
	private sealed class FileState { public string Name; public long Size; public string Sha256; public long Received; public string? SavedAs; public FileState(string name, long size, string sha256) { Name = name; Size = size; Sha256 = sha256; } }

	private sealed class Offer
	{
		public string Id; public DeviceInfo From; public List<FileState> Files; public DateTime Until; public string State;
		/// <summary>
		/// State starts as pending and moves to accepted, declined, expired, cancelled or done.
		/// States are plain strings compared by value.
		/// </summary>
		public Offer(string id, DeviceInfo from, List<FileState> files, DateTime until) { Id = id; From = from; Files = files; Until = until; State = "pending"; }
	}
}
