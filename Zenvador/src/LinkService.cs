/*
 * Runs this device's file transfers: it loads or creates the identity and builds a server that
 * receives files into a Zenvador folder in Downloads and a client that sends them. While Visible
 * is true, the server runs and is advertised over DNS-SD. Apply starts or stops both to match the
 * stored setting, and any error it hits lands in Problem. Server events arrive on other threads,
 * are re-posted onto the UI dispatcher, and then go to whatever Events holds at that moment.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;

using Microsoft.UI.Dispatching;

using Zenvador.Core.Link;

namespace Zenvador;

/// <summary>
/// The app's file transfer.
/// </summary>
public sealed class LinkService : ILinkEvents, IDisposable
{
    /// <summary>
    /// Refers to the most recently constructed service; it is set last, after every part has been
    /// built.
    /// </summary>
    public static LinkService Current { get; private set; } = null!;

    private readonly DispatcherQueue _ui;
    private readonly JsonFile _settings;
    private DnssdAdvert? _advert;

    public LinkIdentity Identity { get; }
    public DeviceInfo Me { get; }
    public LinkServer Server { get; }
    public LinkClient Client { get; }
    public string ReceivedDir { get; }
    public ILinkEvents Events { get; set; } = null!;

    public LinkService(DispatcherQueue ui)
    {
        _ui = ui;
        string dir = DataDir();
        Directory.CreateDirectory(dir);
        Identity = LinkIdentity.LoadOrCreate(Path.Combine(dir, "identity.bin"));
        Me = new DeviceInfo(Identity.Id, DeviceName(), "windows", AppVersion(), Identity.Fp);
        _settings = new JsonFile(Path.Combine(dir, "settings.json"));
        ReceivedDir = Path.Combine(Downloads(), "Zenvador");
        // Received files go to a Zenvador folder inside Downloads; the sender and receiver lists
        // are stored in separate files.
        Server = new LinkServer(Identity, Me, new JsonFile(Path.Combine(dir, "senders.json")),
            new DirSink(ReceivedDir), this);
        Client = new LinkClient(Me, new JsonFile(Path.Combine(dir, "receivers.json")));
        Current = this;
    }

    public bool Visible
    {
        // Read from the settings file on every access; a missing key counts as visible.
        get => _settings.Read()["visible"]?.GetValue<bool>() ?? true;
        set
        {
            // The value is stored before Apply runs, so Apply reads the new value back.
            _settings.Update(o => o["visible"] = value);
            Apply();
        }
    }

    public string? Problem { get; private set; }

    public void Apply()
    {
        Problem = null;
        try
        {
            if (Visible)
            {
                // A port of 0 means the server has not started; the server starts first because
                // the advertisement needs its port, and the advertisement is registered only once
                // while visible.
                if (Server.Port == 0)
                    Server.Start();
                _advert ??= DnssdAdvert.Register(Me.Name, Server.Port, Server.Txt());
            }
            else
            {
                _advert?.Dispose();
                _advert = null;
                Server.Stop();
            }
        }
        catch (Exception e)
        {
            // Only the message is kept; Problem is cleared at the start of each Apply, so it
            // reflects the latest attempt.
            Problem = e.Message;
        }
    }

    public void Dispose()
    {
        // The advertisement is withdrawn before the server it points to is disposed.
        _advert?.Dispose();
        Server.Dispose();
        Client.Dispose();
    }

    // Events arrive from the server's threads; the UI is single-threaded.
    void ILinkEvents.OnPairing(string pid, DeviceInfo sender, string code)
        => Ui(e => e.OnPairing(pid, sender, code));
    void ILinkEvents.OnPaired(DeviceInfo sender) => Ui(e => e.OnPaired(sender));
    void ILinkEvents.OnOffer(IncomingOffer offer) => Ui(e => e.OnOffer(offer));
    void ILinkEvents.OnProgress(string offerId, long received, long total)
        => Ui(e => e.OnProgress(offerId, received, total));
    void ILinkEvents.OnSaved(string offerId, string name) => Ui(e => e.OnSaved(offerId, name));
    void ILinkEvents.OnFinished(string offerId, string state) => Ui(e => e.OnFinished(offerId, state));

    private void Ui(Action<ILinkEvents> call)
        => _ui.TryEnqueue(() => { if (Events is { } e) call(e); });

    private static string DataDir()
    {
        // Packaged: the package's local folder. Unpackaged: LocalAppData/Zenvador.
        try
        {
            return Path.Combine(
                Windows.Storage.ApplicationData.Current.LocalFolder.Path, "link");
        }
        catch (InvalidOperationException)
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Zenvador", "link");
        }
    }

    private static string DeviceName()
    {
        // The name the machine is known by.
        return Environment.MachineName;
    }

    private static string AppVersion()
        => typeof(LinkService).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    // FOLDERID_Downloads.
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
        uint flags, IntPtr token, out IntPtr path);

    private static string Downloads()
    {
        string path;
        // A zero HRESULT means success; the shell allocates the returned string, so it is freed in
        // finally even if conversion throws. On failure the path falls back to Downloads under the
        // user profile.
        if (SHGetKnownFolderPath(DownloadsFolder, 0, IntPtr.Zero, out IntPtr p) == 0)
        {
            try { path = System.Runtime.InteropServices.Marshal.PtrToStringUni(p)!; }
            finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); }
        }
        else
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return path;
    }
}
