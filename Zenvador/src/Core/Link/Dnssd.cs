using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Zenvador.Core.Link;

/// <summary>One Zenvador seen on the network: where it answers and what it claims about itself. The TXT record is the whole
/// discovery surface - name, id, fingerprint, version, OS.</summary>
public sealed record NearbyPeer(
    string Instance,
    string Host,
    string Address,
    int Port,
    IReadOnlyDictionary<string, string> Txt)
{
    public string Id => Txt.GetValueOrDefault("id", "");
    public string Fp => Txt.GetValueOrDefault("fp", "");
    public string Name => Txt.GetValueOrDefault("name", Instance);
    public string Os => Txt.GetValueOrDefault("os", "");
    /// <summary>
    /// A missing or non-numeric version reads as 0.
    /// </summary>
    public int V => int.TryParse(Txt.GetValueOrDefault("v"), out int v) ? v : 0;
}

/// <summary>mDNS and DNS-SD through Windows's own responder in dnsapi, rather than a socket of our own on 5353.
///
/// Host names come back terminated with a dot, which is trimmed; service names are matched without regard to case.</summary>
public static class Dnssd
{
    public const string Domain = "local";

    /// <summary>
    /// Every dnsapi start call below is treated as failed unless it returns exactly this.
    /// </summary>
    internal const uint Pending = 9506; // DNS_REQUEST_PENDING: the request was accepted; completion reports over the callback.
    private const ushort TypePtr = 12;  // DNS_TYPE_PTR: a browse reports one of these per instance.

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    internal static extern nint DnsServiceConstructInstance(
        string serviceName, string hostName, nint ip4, nint ip6, ushort port,
        ushort priority, ushort weight, uint count,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);

    [DllImport("dnsapi.dll")]
    internal static extern void DnsServiceFreeInstance(nint instance);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceBrowse(ref QueryRequest request, nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceBrowseCancel(nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceResolve(ref QueryRequest request, nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern uint DnsServiceResolveCancel(nint cancel);

    [DllImport("dnsapi.dll")]
    internal static extern void DnsRecordListFree(nint list, int freeType);

    /// <summary>Which address to advertise and connect on: the one a route out actually uses. Connecting a UDP socket sends
    /// nothing - TEST-NET-1, never sent to - it just makes the socket pick an interface.</summary>
    public static IPAddress LanAddress()
    {
        try
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 9 on TEST-NET-1 only fixes the route lookup; no packet leaves since UDP connect
            // is local.
            socket.Connect("192.0.2.1", 9);
            return ((IPEndPoint)socket.LocalEndPoint!).Address;
        }
        catch (SocketException)
        {
            // With no IPv4 route out, loopback is advertised, which Rank then refuses to treat as
            // a shared subnet.
            return IPAddress.Loopback;
        }
    }

    /// <summary>Orders candidate addresses for connecting: IPv4 on our own /24 first, then other IPv4, routed IPv6,
    /// APIPA, and IPv6 link-local last.</summary>
    public static List<IPAddress> Rank(IEnumerable<IPAddress> addresses, IPAddress lan)
    {
        // The first three bytes are the /24 prefix; an IPv6 LAN address gives no prefix, so no
        // candidate ranks 0.
        byte[]? mine = lan.AddressFamily == AddressFamily.InterNetwork ? lan.GetAddressBytes()[..3] : null;
        return [.. addresses.Distinct().OrderBy(a =>
        {
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
                return a.IsIPv6LinkLocal ? 4 : 2;
            byte[] b = a.GetAddressBytes();
            if (b[0] == 169 && b[1] == 254) return 3; // an APIPA self-address is link-local in all but name
            return mine != null && b[..3].SequenceEqual(mine) && !IPAddress.IsLoopback(lan) ? 0 : 1; // on my subnet, unless my own address is loopback
        })];
    }

    /// <summary>The DNS label for an instance name - 63 bytes, dots are separators, so a display name can't carry them.</summary>
    public static string Label(string name)
    {
        string s = name.Replace('.', '-').Trim();
        while (System.Text.Encoding.UTF8.GetByteCount(s) > 63) s = s[..^1];
        // A name that was only dots or blanks still yields a usable label.
        return s.Length > 0 ? s : "Zenvador";
    }

    /// <summary>The DNS_SERVICE_INSTANCE layout.</summary>
    internal struct Instance
    {
        public nint InstanceName;
        public nint HostName;
        /// <summary>
        /// Field order and types must match the native struct exactly; PtrToStructure reads it by
        /// position.
        /// </summary>
        public nint Ip4;            // optional DNS_IP4_ADDRESS* (big-endian); null on an IPv6-only answer
        public nint Ip6;            // optional DNS_IP6_ADDRESS* (16 bytes); null on an IPv4-only answer
        public ushort Port;
        public ushort Priority;
        public ushort Weight;
        public uint PropertyCount;
        public nint Keys;
        public nint Values;
        public uint InterfaceIndex;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void InstanceCallback([In] uint status, [In] nint context, [In] nint instance);

    internal struct QueryRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint QueryName;
        public nint Callback;
        public nint Context;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void RecordCallback([In] uint status, [In] nint context, [In] nint records);

    internal struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint ServiceInstance;
        public nint Callback;
        public nint Context;
        public nint Credentials;
        public int UnicastEnabled;
    }

    internal static NearbyPeer? Read(nint p)
    {
        if (p == nint.Zero) return null;
        // The pointer comes from dnsapi and is freed by the caller after this returns, so every
        // string is copied out here.
        Instance instance = Marshal.PtrToStructure<Instance>(p);
        Dictionary<string, string> txt = [];
        for (int i = 0; i < instance.PropertyCount; i++)
        {
            string? key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(instance.Keys, i * nint.Size));
            string? value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(instance.Values, i * nint.Size));
            // Keys are lowercased so the NearbyPeer lookups match whatever case a peer sent; a
            // later duplicate key overwrites an earlier one.
            if (key != null) txt[key.ToLowerInvariant()] = value ?? "";
        }

        string address = "";
        // An all-zero IPv4 is treated as absent, falling through to IPv6.
        if (instance.Ip4 != nint.Zero && Marshal.ReadInt32(instance.Ip4) != 0)
            address = new IPAddress((long)(uint)Marshal.ReadInt32(instance.Ip4)).ToString();
        else if (instance.Ip6 != nint.Zero)
        {
            byte[] raw = new byte[16];
            Marshal.Copy(instance.Ip6, raw, 0, 16);
            // The interface index becomes the scope id, needed to reach an IPv6 link-local
            // address.
            if (raw.Any(x => x != 0)) address = new IPAddress(raw, instance.InterfaceIndex).ToString();
        }

        string full = Marshal.PtrToStringUni(instance.InstanceName) ?? "";
        string stated = (Marshal.PtrToStringUni(instance.HostName) ?? "").TrimEnd('.');
        // With no usable address the host name stands in, so a caller can still resolve it.
        return new NearbyPeer(InstanceLabel(full), stated, address.Length > 0 ? address : stated,
            instance.Port, txt);
    }

    /// <summary>The instance label out of a full name: "Alices-Pro._zenvador-link._tcp.local" gives "Alices-Pro". The
    /// service part is matched without regard to case.</summary>
    internal static string InstanceLabel(string full)
    {
        int i = full.IndexOf("._zenvador-link._tcp", StringComparison.OrdinalIgnoreCase);
        // A match at index 0 would leave an empty label, so the full name is kept instead.
        return i > 0 ? full[..i] : full;
    }

    /// <summary>The PTR records in a browse answer - one per instance, and a removal is one such record with TTL 0,
    /// which is how a goodbye arrives.</summary>
    internal static List<(string Instance, bool Gone)> Ptrs(nint list)
    {
        List<(string, bool)> ptrs = [];
        // Offsets assume the DNS_RECORD header: pNext and pName pointers, then wType at 2*pointer
        // size.
        int nameHost = nint.Size * 2 + 16;          // DNS_RECORD.Data.PTR.pNameHost, past dwTtl and dwReserved
        int ttl = nint.Size * 2 + 8;                // dwTtl, past wType, wDataLength and the Flags dword
        // The first pointer-sized field of each record is pNext, so this walks the native linked
        // list.
        for (nint p = list; p != nint.Zero; p = Marshal.ReadIntPtr(p))
        {
            if ((ushort)Marshal.ReadInt16(p, nint.Size * 2) != TypePtr) continue;
            string? name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, nameHost));
            if (name != null) ptrs.Add((name, Marshal.ReadInt32(p, ttl) == 0));
        }
        return ptrs;
    }

}

/// <summary>Publishes our instance under Windows's responder until disposed.</summary>
public sealed class DnssdAdvert : IDisposable
{
    /// <summary>
    /// Static so the delegate lives for the process; dnsapi holds only a function pointer to it.
    /// </summary>
    static readonly Dnssd.InstanceCallback Done = static (_, _, instance) =>
    {
        // Windows hands over the instance it built for us - returning from the callback doesn't reclaim it, and every
        // (re)announce would otherwise leak one.
        if (instance != nint.Zero) Dnssd.DnsServiceFreeInstance(instance);
    };

    nint _instance;
    nint _request;
    nint _ip4;

    public string Instance { get; }

    DnssdAdvert(string instance) => Instance = instance;

    /// <summary>Announce `name` on `port`. Registration is asynchronous: the request completes over its callback, on a
    /// thread dnsapi picks.</summary>
    public static DnssdAdvert Register(string name, int port, IReadOnlyDictionary<string, string> txt,
        IPAddress? address = null)
    {
        string label = Dnssd.Label(name);
        DnssdAdvert advert = new(label);
        // The port comes from the SRV record, but the address this machine is reachable on comes from the A record - an
        // address the resolver would otherwise pick its way, which on a machine with virtual adapters is not one a peer can use.
        IPAddress ip = address ?? Dnssd.LanAddress();
        // Kept until the registration ends; it must outlive the asynchronous register call that
        // points at it.
        advert._ip4 = Marshal.AllocHGlobal(4);
        // Writing the bytes as a native int on little-endian keeps them in network order in
        // memory.
        Marshal.WriteInt32(advert._ip4, BitConverter.ToInt32(ip.MapToIPv4().GetAddressBytes()));
        // The SRV target is this machine's own name rather than an address, which moves whenever the lease, the VPN,
        // or the wifi does.
        string host = Environment.MachineName.ToLowerInvariant() + "." + Dnssd.Domain;
        advert._instance = Dnssd.DnsServiceConstructInstance($"{label}._zenvador-link._tcp.{Dnssd.Domain}", host,
            advert._ip4, nint.Zero, (ushort)port, 0, 0,
            (uint)txt.Count, [.. txt.Keys], [.. txt.Values]);
        if (advert._instance == nint.Zero)
        {
            // Dispose here frees only the instance, since no request has been made yet.
            advert.Dispose();
            throw new LinkException("Couldn't build the DNS-SD record", "failed");
        }

        advert._request = Marshal.AllocHGlobal(Marshal.SizeOf<Dnssd.RegisterRequest>());
        Marshal.StructureToPtr(new Dnssd.RegisterRequest
        {
            Version = 1,
            ServiceInstance = advert._instance,
            Callback = Marshal.GetFunctionPointerForDelegate(Done),
        }, advert._request, false);
        // No cancel handle: the registration can be ended only via DnsServiceDeRegister.
        uint rc = Dnssd.DnsServiceRegister(advert._request, nint.Zero);
        if (rc != Dnssd.Pending)
        {
            // A request that was never accepted gets no callback, so its blocks are freed here
            // and Dispose frees the instance directly.
            Marshal.FreeHGlobal(advert._request);
            Marshal.FreeHGlobal(advert._ip4);
            advert._request = advert._ip4 = nint.Zero;
            advert.Dispose();
            throw new LinkException($"DNS-SD register failed ({rc})", "failed");
        }
        return advert;
    }

    /// <summary>Withdraw the announcement - a peer receives the goodbye. A registered instance is released through the
    /// registration's callback; one that was never registered is freed here.</summary>
    public void Dispose()
    {
        if (_request != nint.Zero)
        {
            // The deregistration's completion goes through Done, which frees the instance, so it
            // is not freed again here.
            Dnssd.DnsServiceDeRegister(_request, nint.Zero);
            _request = nint.Zero;
            _instance = nint.Zero;
            _ip4 = nint.Zero;
            return;
        }
        if (_instance != nint.Zero)
        {
            Dnssd.DnsServiceFreeInstance(_instance);
            _instance = nint.Zero;
        }
    }
}

/// <summary>Continuously browses `_zenvador-link._tcp` and resolves each name as it's found: Found reports a resolved peer,
/// Lost a goodbye.</summary>
public sealed class DnssdBrowser : IDisposable
{
    /// <summary>
    /// Static delegates keep the native callbacks alive however long dnsapi keeps the pointers.
    /// </summary>
    static readonly Dnssd.RecordCallback Browsed = OnBrowsed;
    static readonly Dnssd.InstanceCallback Resolved = OnResolved;

    GCHandle _self;
    nint _cancel;
    nint _query;
    bool _closed;

    readonly object _lock = new();
    readonly Dictionary<string, nint> _resolving = []; // fqdn -> its cancel handle

    public event Action<NearbyPeer>? Found;
    public event Action<string>? Lost;

    public DnssdBrowser()
    {
        // A normal handle lets native callbacks reach this object; the context value is only valid
        // while it stays allocated.
        _self = GCHandle.Alloc(this);
        _query = Marshal.StringToHGlobalUni("_zenvador-link._tcp." + Dnssd.Domain);
    }

    /// <summary>(Re)start the continuous browse, cancelling the previous query and any resolves still pending.</summary>
    public void Restart()
    {
        lock (_lock)
        {
            if (_closed) return;
            CancelBrowse();
            // Pending resolves belong to the old browse; their results would otherwise arrive
            // alongside the new one's.
            foreach (nint cancel in _resolving.Values) Dnssd.DnsServiceResolveCancel(cancel);
            _resolving.Clear();

            _cancel = Marshal.AllocHGlobal(nint.Size);
            // The cancel slot starts zeroed; dnsapi fills it in.
            Marshal.WriteIntPtr(_cancel, nint.Zero);
            Dnssd.QueryRequest request = new()
            {
                Version = 1,
                QueryName = _query,
                Callback = Marshal.GetFunctionPointerForDelegate(Browsed),
                Context = GCHandle.ToIntPtr(_self),
            };
            uint rc = Dnssd.DnsServiceBrowse(ref request, _cancel);
            // On failure _cancel stays set, so a later Restart or Dispose cancels it.
            if (rc != Dnssd.Pending) throw new LinkException($"DNS-SD browse failed ({rc})", "failed");
        }
    }

    void CancelBrowse()
    {
        if (_cancel == nint.Zero) return;
        Dnssd.DnsServiceBrowseCancel(_cancel);
        Marshal.FreeHGlobal(_cancel);
        _cancel = nint.Zero;
    }

    static void OnBrowsed(uint status, nint context, nint records)
    {
        // A callback with no records carries only a status, so there is nothing to read or free.
        if (records == nint.Zero) return;
        try
        {
            if (GCHandle.FromIntPtr(context).Target is not DnssdBrowser me) return;
            foreach ((string full, bool gone) in Dnssd.Ptrs(records))
            {
                if (gone) me.Lost?.Invoke(Dnssd.InstanceLabel(full));
                else me.Resolve(full);
            }
        }
        finally
        {
            // dnsapi owns the list until freed here; the free runs even if a handler throws.
            Dnssd.DnsRecordListFree(records, 1); // DnsFreeRecordListDeep
        }
    }

    void Resolve(string full)
    {
        lock (_lock)
        {
            // One resolve per name at a time, so repeated announcements of the same peer don't
            // stack requests.
            if (_closed || _resolving.ContainsKey(full)) return;
            nint cancel = Marshal.AllocHGlobal(nint.Size);
            Marshal.WriteIntPtr(cancel, nint.Zero); // see Restart: the cancel slot starts zeroed
            nint name = Marshal.StringToHGlobalUni(full);
            // The context names this resolve, so its completion clears its own pending entry,
            // with or without an answer.
            GCHandle context = GCHandle.Alloc((this, full));
            Dnssd.QueryRequest request = new()
            {
                Version = 1,
                QueryName = name,
                Callback = Marshal.GetFunctionPointerForDelegate(Resolved),
                Context = GCHandle.ToIntPtr(context),
            };
            // Only an accepted request is tracked; a rejected one is simply not kept.
            if (Dnssd.DnsServiceResolve(ref request, cancel) == Dnssd.Pending) _resolving[full] = cancel;
            else context.Free();
        }
    }

    static void OnResolved(uint status, nint context, nint instance)
    {
        try
        {
            GCHandle handle = GCHandle.FromIntPtr(context);
            if (handle.Target is not (DnssdBrowser me, string full)) return;
            handle.Free();
            NearbyPeer? peer = Dnssd.Read(instance);
            // A resolve completes once, so its pending entry goes.
            lock (me._lock) me._resolving.Remove(full);
            // Only a successful answer with a real port is reported; a failure still clears the
            // pending entry.
            if (status == 0 && peer is { Port: > 0 }) me.Found?.Invoke(peer);
        }
        finally
        {
            // The resolved instance is dnsapi's to give and ours to free, whether or not a peer
            // was read.
            if (instance != nint.Zero) Dnssd.DnsServiceFreeInstance(instance);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_closed) return;
            // Set before cancelling so callbacks already running start no new resolves.
            _closed = true;
            CancelBrowse();
            foreach (nint cancel in _resolving.Values) Dnssd.DnsServiceResolveCancel(cancel);
            _resolving.Clear();
        }
    }
}
