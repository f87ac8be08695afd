/*
 * Integration tests for the device link. A LinkServer receives into an inbox folder and a
 * LinkClient sends to it over loopback, each with its own identity file and JSON store under one
 * temp root. Pairing uses a code shown on the receiver, read here from the Receiver events object.
 * A paired client then sends offers that the receiver answers, and files land under cleaned,
 * numbered names. LinkRulesTests covers the rules that need no connection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Zenvador.Core.Link;

namespace Zenvador.Tests;

/// <summary>A receiver and a sender on loopback, built as LinkService builds them.</summary>
public sealed class LinkTests : IDisposable
{
    private const string Host = "127.0.0.1";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zv-link-" + Guid.NewGuid().ToString("N"));
    private readonly Receiver _rx = new();
    private readonly LinkServer _server;
    private readonly LinkClient _client;
    private readonly DeviceInfo _me;

    public LinkTests()
    {
        // them is the receiver's identity and us the sender's, each kept in its own folder under
        // the root.
        LinkIdentity them = LinkIdentity.LoadOrCreate(Path.Combine(_root, "r", "identity.bin"));
        LinkIdentity us = LinkIdentity.LoadOrCreate(Path.Combine(_root, "s", "identity.bin"));
        // The server gets its identity, the device info it announces, a store of paired senders, a
        // sink writing into Inbox, and _rx for its events.
        _server = new LinkServer(them, new DeviceInfo(them.Id, "Desk", "windows", "1.0.0", them.Fp),
            new JsonFile(Path.Combine(_root, "r", "senders.json")), new DirSink(Inbox), _rx);
        // _rx answers offers through the server, so it gets the server before Start.
        _rx.Server = _server;
        _server.Start();
        _me = new DeviceInfo(us.Id, "Laptop", "windows", "1.0.0", us.Fp);
        _client = new LinkClient(_me, new JsonFile(Path.Combine(_root, "s", "receivers.json")));
    }

    private string Inbox => Path.Combine(_root, "in");
    private int Port => _server.Port;

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task FirstSend_PairsWithTheShownCode_AndSavesBothFiles()
    {
        // One chunk plus 7 bytes forces a second chunk, and the empty file b covers a zero-byte
        // send.
        byte[] big = RandomNumberGenerator.GetBytes(ZenvadorLink.Chunk + 7);
        // Both files are named report.txt, so the second must land as report 2.txt.
        string a = Write("a/report.txt", big), b = Write("b/report.txt", []);
        DeviceInfo info = await _client.InfoAsync(Host, Port);
        Assert.Equal((_server.Me.Id, _server.Me.Fp, "Desk"), (info.Id, info.Fp, info.Name));
        Pairing pairing = await _client.PairStartAsync(Host, Port, info);
        // Typed with a space, as a person might.
        PairedReceiver peer = await _client.PairConfirmAsync(Host, Port, pairing, _rx.Code![..3] + " " + _rx.Code[3..]);
        Assert.Equal(_me.Id, Assert.Single(_server.PairedSenders()).Id);

        bool waited = false;
        (long Sent, long Total) last = default;
        // The first callback must run at least once during the send. The second reports sent and
        // total bytes, ending at the full size.
        List<string> sent = await _client.SendAsync(Host, Port, peer, [Outgoing.FromFile(a), Outgoing.FromFile(b)],
            () => waited = true, (s, t) => last = (s, t));

        Assert.Equal(["report.txt", "report 2.txt"], sent);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(Inbox, "report.txt")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(Inbox, "report 2.txt")));
        Assert.Equal(2, Directory.GetFiles(Inbox).Length);
        // The offer lists both original names joined by | and totals big.Length plus zero bytes.
        // The saves and the finished state follow in that order.
        Assert.Equal([$"offer report.txt|report.txt {big.Length}", "saved report.txt", "saved report 2.txt", "finished done"], _rx.Said);
        Assert.True(waited);
        Assert.Equal((big.Length, big.Length), last);
        Assert.Equal((big.Length, big.Length), (_rx.Received, _rx.Total));
    }

    [Fact]
    public async Task WrongCode_TellsTriesLeft_AndTheCodeDiesAfterTheTries()
    {
        // The 120-second window has no seam and would need a two-minute wait, so only the try count is tested.
        DeviceInfo info = await _client.InfoAsync(Host, Port);
        Pairing pairing = await _client.PairStartAsync(Host, Port, info);
        // Picks a code that cannot equal the one shown.
        string wrong = _rx.Code == "000000" ? "000001" : "000000";
        // Each wrong try before the last reports the tries still left, counting down to 1.
        for (int left = ZenvadorLink.PairTries - 1; left > 0; left--)
        {
            WrongCode ex = await Assert.ThrowsAsync<WrongCode>(() => _client.PairConfirmAsync(Host, Port, pairing, wrong));
            Assert.Equal((left, "Wrong code"), (ex.TriesLeft, ex.Message));
        }
        // The last wrong try fails as bad_code rather than WrongCode, and after that even the
        // right code is refused as expired.
        LinkException lastTry = await Assert.ThrowsAsync<LinkException>(() => _client.PairConfirmAsync(Host, Port, pairing, wrong));
        Assert.Equal("bad_code", lastTry.Code);
        LinkException dead = await Assert.ThrowsAsync<LinkException>(() => _client.PairConfirmAsync(Host, Port, pairing, _rx.Code!));
        Assert.Equal("expired", dead.Code);
        // A failed pairing stores nothing on either side.
        Assert.Empty(_client.PairedAll());
        Assert.Empty(_server.PairedSenders());
    }

    [Fact]
    public async Task Paired_SendsWithoutCode_DeclineCancelAndForgetAreHonoured()
    {
        PairedReceiver peer = await PairAsync();
        Assert.Equal(peer, Assert.Single(_client.PairedAll()));
        Outgoing note = Outgoing.FromFile(Write("note.txt", "hi"u8.ToArray()));
        // A pairing event would set Code again, so its staying null shows the paired send asked
        // for none.
        _rx.Code = null;
        // Again over IPv6 loopback, typed as the send page passes it: no code is asked.
        Assert.Equal(["note.txt"], await _client.SendAsync("::1", Port, _client.Paired(peer.Id)!, [note]));
        Assert.Null(_rx.Code);

        // Answer false makes the receiver decline the offer.
        _rx.Answer = false;
        LinkException no = await Assert.ThrowsAsync<LinkException>(() => _client.SendAsync(Host, Port, peer, [note]));
        Assert.Equal("declined", no.Code);
        // With Answer null the offer waits. The waiting callback is cts.Cancel, so the send
        // cancels itself while it waits, and the receiver reports finished cancelled.
        _rx.Answer = null;
        using (CancellationTokenSource cts = new())
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _client.SendAsync(Host, Port, peer, [note], cts.Cancel, ct: cts.Token));
        Assert.Equal("finished cancelled", _rx.Said.Last());
        // Neither the declined send nor the cancelled one left a file.
        Assert.Equal(["note.txt"], Directory.GetFiles(Inbox).Select(Path.GetFileName));

        // The receiver forgets us: the stored token stops working until we pair again.
        _server.ForgetSender(_me.Id);
        Assert.Empty(_server.PairedSenders());
        _rx.Answer = true;
        // Once the receiver has forgotten the sender, the stored token is refused as not_paired.
        Assert.Equal("not_paired", (await Assert.ThrowsAsync<LinkException>(() => _client.SendAsync(Host, Port, peer, [note]))).Code);
        _client.Forget(peer.Id);
        Assert.Null(_client.Paired(peer.Id));
        Assert.Empty(_client.PairedAll());
        // Pairing again issues a new token. The note now lands as note 2.txt beside the first
        // copy.
        PairedReceiver again = await PairAsync();
        Assert.NotEqual(peer.Token, again.Token);
        Assert.Equal(["note 2.txt"], await _client.SendAsync(Host, Port, again, [note]));
    }

    [Fact]
    public async Task Offer_OverFreeSpaceLessSpare_OrDamaged_IsRefused()
    {
        PairedReceiver peer = await PairAsync();
        // room is what the inbox can take while keeping SpareBytes free.
        long room = new DirSink(Inbox).FreeBytes() - ZenvadorLink.SpareBytes;
        // An outgoing file whose stream opener throws, so any attempt to read its bytes would fail
        // the test.
        static Outgoing Huge(long size) => new("huge.bin", size, new string('0', 64), () => throw new InvalidOperationException());
        // 32 MiB over the room is refused before any prompt, so _rx hears nothing.
        LinkException full = await Assert.ThrowsAsync<LinkException>(() => _client.SendAsync(Host, Port, peer, [Huge(room + (32 << 20))]));
        Assert.Equal(("too_big", "Not enough free space"), (full.Code, full.Message));
        Assert.Empty(_rx.Said);
        // Just under the line the offer reaches the prompt; it is declined so no bytes move.
        _rx.Answer = false;
        Assert.Equal("declined", (await Assert.ThrowsAsync<LinkException>(() => _client.SendAsync(Host, Port, peer, [Huge(room - (32 << 20))]))).Code);
        // Exactly one offer event was logged, from the declined offer.
        Assert.Single(_rx.Said);
        // Bytes that don't match their hash are refused twice and never saved.
        _rx.Answer = true;
        // The declared size matches the 2 bytes of hi, but the hash does not match them.
        Outgoing bad = new("bad.txt", 2, new string('0', 64), () => new MemoryStream("hi"u8.ToArray()));
        Assert.Equal("hash_mismatch", (await Assert.ThrowsAsync<LinkException>(() => _client.SendAsync(Host, Port, peer, [bad]))).Code);
        // Nothing from the refused data stays in the inbox.
        Assert.Empty(Directory.GetFiles(Inbox));
    }

    /// <summary>
    /// Runs the whole pairing handshake with the code the receiver showed, for tests that only need
    /// a paired peer.
    /// </summary>
    private async Task<PairedReceiver> PairAsync()
    {
        DeviceInfo info = await _client.InfoAsync(Host, Port);
        Pairing pairing = await _client.PairStartAsync(Host, Port, info);
        return await _client.PairConfirmAsync(Host, Port, pairing, _rx.Code!);
    }

    /// <summary>
    /// Writes the bytes under out in the temp root, creating folders as needed, and returns the
    /// path.
    /// </summary>
    private string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(_root, "out", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The receiving side's events; offers are answered from another thread, as the UI does.</summary>
    private sealed class Receiver : ILinkEvents
    {
        /// <summary>
        /// Set right after the server is built; OnOffer needs it to send the answer.
        /// </summary>
        public LinkServer Server = null!;
        /// <summary>
        /// volatile because the server's event calls write it while the test thread reads it.
        /// </summary>
        public volatile string? Code;
        /// <summary>Null leaves an offer waiting.</summary>
        public bool? Answer = true;
        /// <summary>
        /// The last progress values; the first test checks that they reach the full size.
        /// </summary>
        public long Received, Total;
        /// <summary>
        /// A concurrent queue because events come from the server while tests read them in arrival
        /// order.
        /// </summary>
        public readonly ConcurrentQueue<string> Said = new();

        public void OnPairing(string pid, DeviceInfo sender, string code) => Code = code;

        public void OnOffer(IncomingOffer offer)
        {
            Said.Enqueue($"offer {string.Join("|", offer.Names)} {offer.Total}");
            // The answer runs through Task.Run, so OnOffer returns before Server.Answer is called.
            // With Answer null, nothing answers.
            if (Answer is bool yes) Task.Run(() => Server.Answer(offer.Id, yes));
        }

        public void OnProgress(string offerId, long received, long total) => (Received, Total) = (received, total);

        public void OnSaved(string offerId, string name) => Said.Enqueue("saved " + name);

        public void OnFinished(string offerId, string state) => Said.Enqueue("finished " + state);
    }
}

/// <summary>The link's rules that need no connection.</summary>
public sealed class LinkRulesTests
{
    [Fact]
    public void Identity_KeepsItsFingerprint_AndReplacesAFileItCannotUnseal()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zv-id-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "identity.bin");
        try
        {
            LinkIdentity first = LinkIdentity.LoadOrCreate(path);
            Assert.Equal(first.Fp, LinkIdentity.LoadOrCreate(path).Fp);
            // Seven hundred random bytes cannot be unsealed, so LoadOrCreate replaces them with a
            // new identity that has a private key and loads back with the same fingerprint.
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(700));
            LinkIdentity fresh = LinkIdentity.LoadOrCreate(path);
            Assert.NotEqual(first.Fp, fresh.Fp);
            Assert.True(fresh.Certificate.HasPrivateKey);
            Assert.Equal(fresh.Fp, LinkIdentity.LoadOrCreate(path).Fp);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Path parts are dropped, and blank or dots-only names become File. A leading dot goes,
    /// reserved characters become dashes, and trailing dots and spaces are trimmed. Windows device
    /// names get an underscore prefix.
    /// </summary>
    [Theory]
    [InlineData("../../x.txt", "x.txt")]
    [InlineData(@"a\b\c.txt", "c.txt")]
    [InlineData(null, "File")]
    [InlineData(" .. ", "File")]
    [InlineData(".env", "env")]
    [InlineData("a:b*?\t.txt", "a-b---.txt")]
    [InlineData("report. . ", "report")]
    [InlineData("con.txt", "_con.txt")]
    [InlineData("LPT1", "_LPT1")]
    public void CleanName_MakesANameSafeOnWindows(string? raw, string clean) => Assert.Equal(clean, CleanName.Clean(raw));

    [Fact]
    public async Task CleanName_CutsTo200Bytes_AndNumbersClashes()
    {
        // The 200-byte cut keeps the extension: 196 a's plus .pdf make 200 bytes.
        Assert.Equal(new string('a', 196) + ".pdf", CleanName.Clean(new string('a', 300) + ".pdf"));
        // é is 2 bytes in UTF-8, so 98 of them (196 bytes) plus .txt make 200.
        Assert.Equal(new string('é', 98) + ".txt", CleanName.Clean(new string('é', 150) + ".txt"));
        // Each emoji is 4 UTF-8 bytes, so 50 fit in exactly 200 and none is split.
        Assert.Equal(string.Concat(Enumerable.Repeat("😀", 50)), CleanName.Clean(string.Concat(Enumerable.Repeat("😀", 60))));
        // A 150-byte stem and a 121-byte extension cannot fit in 200, so the extension is dropped
        // with its dot and the stem stays.
        Assert.Equal(new string('s', 150), CleanName.Clean(new string('s', 150) + "." + new string('x', 120)));

        HashSet<string> taken = ["report.pdf", "report 2.pdf"];
        // Unique counts from 2, puts the number before the extension, and skips taken names.
        Assert.Equal("report 3.pdf", CleanName.Unique("report.pdf", taken.Contains));
        Assert.Equal("new.pdf", CleanName.Unique("new.pdf", taken.Contains));
        // .env counts as a name with no extension, so the number goes at the end.
        Assert.Equal(".env 2", CleanName.Unique(".env", ".env".Equals));
        // A name at the limit keeps its number: before the mend this never returned.
        string full = new string('a', 196) + ".pdf";
        // The five-second timeout makes a call that never returns fail the test instead of hanging
        // it.
        string next = await Task.Run(() => CleanName.Unique(full, full.Equals)).WaitAsync(TimeSpan.FromSeconds(5));
        // The stem shrinks by two to make room for " 2", keeping the name at 200 bytes.
        Assert.Equal(new string('a', 194) + " 2.pdf", next);
    }

    [Fact]
    public void Dnssd_LabelsRanksAndReadsInstanceNames()
    {
        // Dots become dashes and the ends are trimmed. A blank name falls back to Zenvador.
        Assert.Equal("Alice-s PC", Dnssd.Label(" Alice.s PC "));
        Assert.Equal("Zenvador", Dnssd.Label("   "));
        // Labels are cut to 63 bytes, the DNS label limit; é at 2 bytes fits 31 times, since 32
        // would need 64.
        Assert.Equal(new string('a', 63), Dnssd.Label(new string('a', 70)));
        Assert.Equal(new string('é', 31), Dnssd.Label(new string('é', 40)));

        // Documentation-range addresses, ranked only: nothing is contacted.
        IPAddress[] all = [.. new[] { "fe80::1", "198.51.100.7", "169.254.1.1", "2001:db8::1", "::ffff:192.0.2.10", "192.0.2.9", "192.0.2.9" }.Select(IPAddress.Parse)];
        // Duplicates collapse. Addresses sharing our 192.0.2 prefix come first, including the
        // IPv4-mapped one, then other IPv4, then global IPv6, then link-local IPv4 and IPv6 last.
        Assert.Equal(["::ffff:192.0.2.10", "192.0.2.9", "198.51.100.7", "2001:db8::1", "169.254.1.1", "fe80::1"],
            Dnssd.Rank(all, IPAddress.Parse("192.0.2.5")).Select(a => a.ToString()));
        // With no route out our address is loopback, and no candidate counts as on our subnet.
        Assert.Equal(["198.51.100.7", "127.0.0.5"],
            Dnssd.Rank([IPAddress.Parse("198.51.100.7"), IPAddress.Parse("127.0.0.5")], IPAddress.Loopback).Select(a => a.ToString()));

        // InstanceLabel strips the service suffix whatever its case and with or without a final
        // dot. A name with nothing before the suffix comes back whole.
        Assert.Equal("Alices-Pro", Dnssd.InstanceLabel("Alices-Pro._zenvador-link._tcp.local"));
        Assert.Equal("Bob", Dnssd.InstanceLabel("Bob._ZENVADOR-LINK._TCP.local."));
        Assert.Equal("._zenvador-link._tcp.local", Dnssd.InstanceLabel("._zenvador-link._tcp.local"));
    }

    [Fact]
    public void NetworkKind_WarnsOnlyWhenEveryNetworkIsPublic()
    {
        // No networks, or any private one, gives no warning. Only a list where all are public
        // warns, naming each network in order.
        Assert.Null(NetworkKind.PublicWarning([]));
        Assert.Null(NetworkKind.PublicWarning([new("Home", false), new("Cafe", true)]));
        string? warning = NetworkKind.PublicWarning([new("Cafe", true), new("Airport", true)]);
        Assert.Contains("Public network (Cafe, Airport)", warning);
        Assert.Contains("choose Private", warning);
    }
}
