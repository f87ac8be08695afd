/*
 * Runs the sending side of a device link over HTTPS, pinning each connection to a certificate
 * fingerprint rather than a chain. Control runs InfoAsync, then PairStartAsync, then
 * PairConfirmAsync, which writes the receiver's fingerprint and token to the JSON store. SendAsync
 * then uses that PairedReceiver to offer files, long-poll for the answer and upload each file
 * through UploadAsync. Every request goes through CallAsync. Unpinned calls build a throwaway
 * client that records the fingerprint it sees. Pinned calls reuse one cached client per
 * fingerprint until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvador.Core.Link;

/// <summary>The sending side: pair with a receiver, offer it files, push the bytes to everyone.</summary>
/// <remarks>
/// <para>Every connection is pinned. <c>/v1/info</c> shows what the other side
/// says it is, but only a handshake that checks its certificate against a
/// fingerprint actually knows. So each question this client is asked records the
/// fingerprint it saw, and every later question to the same device is asked
/// through a connection pinned to that fingerprint. Pairing is the same call with
/// the fingerprint the QR code advertised: a mismatch there is an attack and goes
/// nowhere.</para>
/// </remarks>
public sealed class LinkClient : IDisposable
{
    /// <summary>
    /// Identity sent to receivers when pairing starts, and the device id mixed into the pairing
    /// proof.
    /// </summary>
    private DeviceInfo _me;
    /// <summary>
    /// Paired receivers, keyed by device id; each entry holds name, os, fp and token.
    /// </summary>
    private JsonFile _store;
    /// <summary>
    /// Long-lived clients keyed by pinned fingerprint, shared by every call and every device that
    /// pins the same value; guarded by locking on itself.
    /// </summary>
    private readonly Dictionary<string, HttpClient> _pinned = [];

    public LinkClient(DeviceInfo me, JsonFile store)
    {
        _me = me;
        _store = store;
    }

    public PairedReceiver? Paired(string id)
    {
        // Entries that are missing or are not JSON objects yield null, which PairedAll filters out
        // with OfType.
        if (_store.Read()[id] is not JsonObject e) return null;
        return new PairedReceiver(
            id,
            DeviceInfo.Str(e, "name", ""),
            DeviceInfo.Str(e, "os", ""),
            DeviceInfo.Str(e, "fp", ""),
            DeviceInfo.Str(e, "token", "")
        );
    }

    /// <summary>
    /// Each Paired call reads the store again, so listing n receivers reads it n + 1 times.
    /// </summary>
    public List<PairedReceiver> PairedAll() =>
        _store.Read()
            .Select((KeyValuePair<string, JsonNode?> kv) => Paired(kv.Key))
            .OfType<PairedReceiver>()
            .ToList();

    /// <summary>
    /// Removes the stored fingerprint and token only; a cached pinned client for that fingerprint
    /// stays in _pinned until Dispose.
    /// </summary>
    public void Forget(string id) => _store.Update(delegate(JsonObject o)
        {
            o.Remove(id);
        });

    /// <summary>What a device is, and what key it shows. This is how pairing starts.</summary>
    /// <exception cref="LinkException">unreachable, or <c>fp</c>: a key that doesn't match the one it claims.</exception>
    public async Task<DeviceInfo> InfoAsync(
        string host,
        int port,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // No pin is passed, so any certificate is accepted and its fingerprint comes back in
        // FpSeen.
        Reply reply = await CallAsync(host, port, HttpMethod.Get, "/v1/info", null, null, null, null, null, ct);
        reply.Ok(200);
        DeviceInfo d = DeviceInfo.From(reply.Json);
        // A device that reports no fingerprint skips the comparison, and the fingerprint seen in
        // the handshake is returned in its place.
        if (d.Fp.Length > 0 && d.Fp != reply.FpSeen)
        {
            throw new LinkException("This device's key doesn't match", "fp");
        }

        return d with {
            Fp = reply.FpSeen
        };
    }

    /// <summary>
    /// Open a pairing. The receiver has already said what it is; this is asked from
    /// the one that scanned its QR code. The connection is not pinned yet, so the
    /// fingerprint it shows must match the advertised one, or the receiver's own
    /// when none was advertised.
    /// </summary>
    public async Task<Pairing> PairStartAsync(
        string host,
        int port,
        DeviceInfo receiver,
        string? advertisedFp = null,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // Falls back to the fingerprint from InfoAsync; if both are empty, the check below is
        // skipped and the fingerprint seen is carried into the Pairing.
        advertisedFp ??= receiver.Fp;
        JsonObject jsonObject = new JsonObject {
            ["id"] = _me.Id,
            ["name"] = _me.Name,
            ["os"] = _me.Os
        };
        Reply reply = await CallAsync(
            host,
            port,
            HttpMethod.Post,
            "/v1/pair",
            null,
            null,
            jsonObject,
            null,
            null,
            ct
        );
        reply.Ok(201);
        // The start call is unpinned, so this comparison is the only thing tying the pairing to
        // the expected key.
        if (!string.IsNullOrEmpty(advertisedFp) && advertisedFp != reply.FpSeen)
        {
            throw new LinkException("This device's key doesn't match what it advertised", "fp");
        }

        return new Pairing(DeviceInfo.Str(reply.Json, "pairing", ""), reply.FpSeen, receiver);
    }

    /// <summary>Prove the code, and take the token the other device minted.</summary>
    public async Task<PairedReceiver> PairConfirmAsync(
        string host,
        int port,
        Pairing pairing,
        string code,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // Keeps only ASCII digits, so "123 456" and "123-456" both become "123456".
        string digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        string proof = ZenvadorLink.PairProof(digits, pairing.Pid, _me.Id, pairing.FpSeen);
        // Pinned to the fingerprint seen at start, so confirming through a different key fails in
        // the handshake as fp_changed.
        Reply reply = await CallAsync(
            host,
            port,
            HttpMethod.Post,
            "/v1/pair/" + pairing.Pid + "/confirm",
            pairing.FpSeen,
            null,
            new JsonObject {
                ["proof"] = proof
            },
            null,
            null,
            ct
        );
        // A missing tries_left counts as 0, so a 403 with none left falls through to Ok(200) and
        // throws the receiver's own message and error code.
        int triesLeft = reply.Json["tries_left"]?.GetValue<int>() ?? 0;
        if (reply.Status == 403 && triesLeft > 0)
        {
            throw new WrongCode(triesLeft, DeviceInfo.Str(reply.Json, "message", "Wrong code"));
        }

        reply.Ok(200);
        string token = DeviceInfo.Str(reply.Json, "token", "");
        // The receiver must answer with its own proof over the same digits, pairing id and the
        // token it minted; otherwise nothing is stored.
        if (!ZenvadorLink.Same(
            DeviceInfo.Str(reply.Json, "proof", ""),
            ZenvadorLink.PairedProof(digits, pairing.Pid, token)
        ))
        {
            throw new LinkException(
                "The other device's answer is wrong: not pairing",
                "proof"
            );
        }

        DeviceInfo receiver = pairing.Receiver;
        // Keyed by receiver id, so pairing again with the same device overwrites its old
        // fingerprint and token.
        _store.Update(delegate(JsonObject o)
            {
                o[receiver.Id] = new JsonObject {
                    ["name"] = receiver.Name,
                    ["os"] = receiver.Os,
                    ["fp"] = pairing.FpSeen,
                    ["token"] = token
                };
            });
        return new PairedReceiver(receiver.Id, receiver.Name, receiver.Os, pairing.FpSeen, token);
    }

    /// <summary>
    /// Say <paramref name="files" /> are coming, and move the bytes when
    /// <paramref name="peer" /> says yes. <paramref name="waiting" /> fires once,
    /// after the offer is made and before the long poll for the answer, so the
    /// window can say "waiting for the other device" instead of sitting silent.
    /// </summary>
    /// <remarks>
    /// Uploads run one after the other, and resume where the receiver is rather
    /// than assuming what it kept. The whole offer is withdrawn if this is
    /// cancelled, so the other device's prompt doesn't outlive the send.
    /// </remarks>
    /// <param name="progress">(bytes received by the receiver, bytes total), across every file.</param>
    public async Task<List<string>> SendAsync(
        string host,
        int port,
        PairedReceiver peer,
        IReadOnlyList<Outgoing> files,
        Action? waiting = null,
        Action<long, long>? progress = null,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // Declared before the try block because the local function Sent captures them; adding to
        // done after each file shifts every later progress report.
        long total = 0L;
        long done = 0L;
        // Sent as-is; CallAsync adds headers without validation, so the custom scheme is not
        // rejected.
        var headers = new Dictionary<string, string> {
            ["Authorization"] = "Zenvador " + peer.Token
        };
        // The manifest the receiver reads; file index i in UploadAsync is the position in this
        // array.
        var jsonArray = new JsonArray(files.Select(
            delegate(Outgoing f)
            {
                return new JsonObject {
                    ["name"] = f.Name,
                    ["size"] = f.Size,
                    ["sha256"] = f.Sha256
                };
            }
        ).ToArray());
        Reply reply = await CallAsync(
            host,
            port,
            HttpMethod.Post,
            "/v1/offers",
            peer.Fp,
            headers,
            new JsonObject {
                ["files"] = jsonArray
            },
            null,
            null,
            ct
        );
        reply.Ok(201);
        string oid = DeviceInfo.Str(reply.Json, "offer", "");
        try
        {
            waiting?.Invoke();
            string state;
            // Long poll: each GET asks the receiver to hold up to 25 seconds, within the client's
            // 60-second timeout, and repeats while the state stays pending.
            do
            {
                reply = await CallAsync(
                    host,
                    port,
                    HttpMethod.Get,
                    "/v1/offers/" + oid + "?wait=25",
                    peer.Fp,
                    headers,
                    null,
                    null,
                    null,
                    ct
                );
                reply.Ok(200);
                state = DeviceInfo.Str(reply.Json, "state", "");
            }
            while (state == "pending");
            // Any state other than accepted ends the send, with that state used as the exception's
            // code.
            if (state != "accepted")
            {
                throw new LinkException(
                    "The other device said no (" + state + ")",
                    state
                );
            }

            // Example: files of 10 and 30 bytes give total 40; after the first, done is 10, and
            // Sent(15) during the second reports 25 of 40.
            total = files.Sum(f => f.Size);
            done = 0L;
            void Sent(long sent) => progress?.Invoke(done + sent, total);
            var list = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                Outgoing f = files[i];
                // Null means the receiver answered 422, so the file gets exactly one full retry
                // before the send fails.
                string? saved = await UploadAsync(
                    host,
                    port,
                    peer,
                    headers,
                    oid,
                    i,
                    f,
                    Sent,
                    ct
                );
                if (saved == null)
                {
                    saved = await UploadAsync(
                        host,
                        port,
                        peer,
                        headers,
                        oid,
                        i,
                        f,
                        Sent,
                        ct
                    );
                }

                if (saved == null)
                {
                    throw new LinkException(
                        f.Name + " arrived damaged twice",
                        "hash_mismatch"
                    );
                }

                // Counted from the declared size, not from the bytes read.
                done += f.Size;
                progress?.Invoke(done, total);
                list.Add(saved);
            }

            return list;
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Uses a fresh token, since the caller's is already cancelled and would abort the
                // DELETE itself.
                await CallAsync(
                    host,
                    port,
                    HttpMethod.Delete,
                    "/v1/offers/" + oid,
                    peer.Fp,
                    headers,
                    null,
                    null,
                    null,
                    default(CancellationToken)
                );
            }
            catch (LinkException)
            {
            }

            // Rethrows the original cancellation after the withdrawal attempt, whether or not it
            // succeeded.
            throw;
        }
    }

    /// <summary>
    /// Uploads one file in ranged PUTs and returns the receiver's saved_as name, or null when the
    /// receiver answers 422.
    /// </summary>
    private async Task<string?> UploadAsync(
        string host,
        int port,
        PairedReceiver peer,
        Dictionary<string, string> auth,
        string oid,
        int i,
        Outgoing f,
        Action<long> progress,
        CancellationToken ct
    )
    {
        string path = $"/v1/offers/{oid}/files/{i}";
        if (f.Size == 0L)
        {
            Reply reply = await CallAsync(
                host,
                port,
                HttpMethod.Put,
                path,
                peer.Fp,
                auth,
                null,
                ReadOnlyMemory<byte>.Empty,
                "bytes */0",
                ct
            );
            if (reply.Status == 422)
            {
                return null;
            }

            reply.Ok(200);
            return DeviceInfo.Str(reply.Json, "saved_as", "");
        }

        long offset = 0L;
        Stream input = f.Open();
        try
        {
            // Caps the buffer at the file size, so small files don't allocate a full chunk.
            byte[] buf = new byte[Math.Min(ZenvadorLink.Chunk, f.Size)];
            while (offset < f.Size)
            {
                ct.ThrowIfCancellationRequested();
                // Asks for the whole remaining slice, so a short read only happens at end of
                // stream.
                int read = await input.ReadAtLeastAsync(
                    buf.AsMemory(0, (int)Math.Min(buf.Length, f.Size - offset)),
                    (int)Math.Min(buf.Length, f.Size - offset),
                    throwOnEndOfStream: false,
                    ct
                );
                // offset is still below the declared size, so a source ending early can't be
                // completed.
                if (read <= 0)
                {
                    throw new LinkException(f.Name + " got shorter while sending", "short");
                }

                // The end is inclusive: offset 0, 4 bytes read, size 10 gives "bytes 0-3/10".
                string range = $"bytes {offset}-{offset + read - 1}/{f.Size}";
                Reply reply = await CallAsync(
                    host,
                    port,
                    HttpMethod.Put,
                    path,
                    peer.Fp,
                    auth,
                    null,
                    buf.AsMemory(0, read),
                    range,
                    ct
                );
                JsonNode? received;
                // A 409 with received means the receiver holds a different amount. The source is
                // reopened and skipped to that offset, and sending resumes there. A 409 without it
                // falls through to Ok(200) and throws.
                if (reply.Status == 409)
                {
                    received = reply.Json["received"];
                    if (received != null)
                    {
                        offset = received.GetValue<long>();
                        await input.DisposeAsync();
                        input = f.Open();
                        await SkipAsync(input, offset, ct);
                        continue;
                    }
                }

                if (reply.Status == 422)
                {
                    return null;
                }

                reply.Ok(200);
                // The next offset comes from the receiver's count, not from offset + read.
                offset = reply.Json["received"]!.GetValue<long>();
                progress(offset);
                if (offset >= f.Size)
                {
                    return DeviceInfo.Str(reply.Json, "saved_as", "");
                }
            }

            // Reached when a 409 moves offset to or past the size, so the loop ends without a
            // saved_as.
            throw new LinkException(f.Name + " was not saved", "not_saved");
        }
        finally
        {
            // Disposes whichever stream is current, including one reopened after a 409.
            await input.DisposeAsync();
        }
    }

    /// <summary>One request. Pinned when <paramref name="pin" /> is known.</summary>
    private async Task<Reply> CallAsync(
        string host,
        int port,
        HttpMethod method,
        string path,
        string? pin,
        Dictionary<string, string>? headers = null,
        JsonObject? json = null,
        ReadOnlyMemory<byte>? body = null,
        string? range = null,
        CancellationToken ct = default(CancellationToken)
    )
    {
        // Brackets a bare IPv6 literal, so "fe80::1" becomes "[fe80::1]" in the URL.
        string authority = (host.Contains(':') && !host.StartsWith('[')) ? ("[" + host + "]")
            : host;
        using var req = new HttpRequestMessage(method, $"https://{authority}:{port}{path}");
        foreach (var (key, value) in headers ?? new Dictionary<string, string>())
        {
            req.Headers.TryAddWithoutValidation(key, value);
        }

        // A JSON body takes precedence over raw bytes when both are given.
        if (json != null)
        {
            req.Content = new ByteArrayContent(
                Encoding.UTF8.GetBytes(json.ToJsonString())
            );
            req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(
                "application/json; charset=utf-8"
            );
        }
        else if (body.HasValue)
        {
            req.Content = new ReadOnlyMemoryContent(body.Value);
        }

        if (range != null)
        {
            // Content-Range is a content header, so a range needs a body; callers only pass one
            // with raw bytes.
            req.Content!.Headers.TryAddWithoutValidation("Content-Range", range);
        }

        // For unpinned calls, seen is overwritten by the validation callback during the handshake,
        // before the response is read.
        string seen = pin ?? "";
        // A per-call client is needed because the callback that captures seen is bound when the
        // handler is built.
        bool owned = pin == null;
        HttpClient client;
        if (owned)
        {
            client = Make(null, delegate(string fp)
                {
                    seen = fp;
                });
        }
        else
        {
            lock (_pinned)
            {
                HttpClient pinned;
                if (!_pinned.TryGetValue(pin!, out pinned!))
                {
                    pinned = (_pinned[pin!] = Make(pin, null));
                }

                client = pinned;
            }
        }

        try
        {
            using HttpResponseMessage res = await client.SendAsync(req, ct);
            string content = await res.Content.ReadAsStringAsync(ct);
            JsonObject parsed;
            try
            {
                // Empty, non-object or invalid JSON all become an empty object, so callers'
                // lookups see missing fields instead of throwing.
                parsed = ((string.IsNullOrWhiteSpace(content)
                            ? null
                            : (JsonNode.Parse(content) as JsonObject)) ?? new JsonObject());
            }
            catch (JsonException)
            {
                parsed = new JsonObject();
            }

            // The status is returned unchecked; each caller decides which codes are acceptable.
            return new Reply((int)res.StatusCode, parsed, seen);
        }
        catch (HttpRequestException ex) when (ex.InnerException
            is AuthenticationException)
        {
            // On a pinned call, any handshake failure is reported as a changed device, since the
            // pin comparison fails there.
            if (pin != null)
            {
                throw new LinkException(
                    "This device changed: pair again",
                    "fp_changed"
                );
            }

            throw new LinkException(
                "Secure connection failed: " + ex.Message,
                "tls"
            );
        }
        catch (HttpRequestException ex)
        {
            throw new LinkException(
                "Can't reach the other device: " + ex.Message,
                "network"
            );
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when the caller did not cancel, which covers the client's 60-second timeout;
            // a caller's cancellation propagates as is.
            throw new LinkException("The other device stopped answering", "timeout");
        }
        finally
        {
            if (owned)
            {
                client.Dispose();
            }
        }
    }

    /// <remarks>
    /// Accepts anything that is a certificate at all, because trust is a
    /// fingerprint rather than a chain and no certificate in a LAN handshake has
    /// one. The fingerprint is recorded either way, so a user's own connection can
    /// refuse to continue when it isn't the pinned one.
    /// </remarks>
    private static HttpClient Make(string? pin, Action<string>? saw)
    {
        // Connect and idle timeouts bound dead peers; idle pooled connections are dropped after 30
        // seconds.
        SocketsHttpHandler socketsHttpHandler = new SocketsHttpHandler {
            ConnectTimeout = TimeSpan.FromSeconds(10.0),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30.0),
            SslOptions = new SslClientAuthenticationOptions {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (
                    (object _, X509Certificate? cert, X509Chain? _,
                        SslPolicyErrors _) => {
                        if (cert == null)
                        {
                            return false;
                        }

                        // The fingerprint is ZenvadorLink.Sha256 over the certificate's raw bytes,
                        // compared with the pin as an exact string.
                        string fp = ZenvadorLink.Sha256(cert.GetRawCertData());
                        saw?.Invoke(fp);
                        if (pin != null)
                        {
                            return fp == pin;
                        }

                        // With no pin, every certificate passes, and saw has already recorded it.
                        return true;
                    }
                )
            }
        };
        return new HttpClient(socketsHttpHandler) {
            Timeout = TimeSpan.FromSeconds(60.0)
        };
    }

    /// <summary>
    /// Moves a freshly opened stream forward by count bytes, seeking when possible and otherwise
    /// reading and discarding 64 KiB at a time.
    /// </summary>
    private static async Task SkipAsync(Stream input, long count, CancellationToken ct)
    {
        if (input.CanSeek)
        {
            input.Seek(count, SeekOrigin.Begin);
            return;
        }

        byte[] buf = new byte[65536];
        while (count > 0)
        {
            int read = await input.ReadAsync(
                buf.AsMemory(0, (int)Math.Min(buf.Length, count)),
                ct
            );
            if (read <= 0)
            {
                throw new LinkException(
                    "File got shorter while sending",
                    "short"
                );
            }

            count -= read;
        }
    }

    /// <summary>
    /// Only the pinned clients need disposing here; unpinned ones are disposed at the end of each
    /// call.
    /// </summary>
    public void Dispose()
    {
        lock (_pinned)
        {
            foreach (HttpClient value in _pinned.Values)
            {
                value.Dispose();
            }

            _pinned.Clear();
        }
    }

    private sealed record Reply(int Status, JsonObject Json, string FpSeen)
    {
        /// <summary>
        /// A 401 is always treated as lost pairing, before the wanted status is compared.
        /// </summary>
        public void Ok(int want)
        {
            if (Status == 401)
            {
                throw new LinkException(
                    "Not paired with this device any more: pair again",
                    "not_paired"
                );
            }

            // Other mismatches use the receiver's message and error code when present; otherwise
            // they fall back to "HTTP 404" and "http_404" style text.
            if (Status != want)
            {
                string message = DeviceInfo.Str(Json, "message", "");
                throw new LinkException(
                    message.Length > 0 ? message : $"HTTP {Status}",
                    DeviceInfo.Str(Json, "error", $"http_{Status}")
                );
            }
        }
    }
}
