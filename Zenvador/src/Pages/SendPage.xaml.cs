/*
 * Queues local files and sends them to one target: either a device found by DNS-SD browsing or a
 * typed host:port. Browser events arrive through DispatcherQueue and update the bound peer list.
 * Any change to the files, the selection or the address runs Update, which enables Send only when
 * there are files, a target and no send running. A send runs Reach, then Pair if the device isn't
 * paired yet, then SendAsync, all sharing one CancellationTokenSource that Cancel trips. The page
 * also sets Link.Visible and rebuilds the paired list after a forget or a successful send, and
 * test hooks can fill it with sample data or start a send with no picker.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Windows.Storage;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Zenvador.Core;
using Zenvador.Core.Link;

namespace Zenvador.Pages;

/// <summary>
/// Picks files and sends them to a nearby device found on the network, or to a
/// typed host:port. A device is paired once, by typing the 6-digit code it shows.
/// The page also switches whether this PC can be found to receive files, and lists
/// the paired devices so they can be forgotten.
/// </summary>
public sealed partial class SendPage : Page
{
    /// <summary>
    /// Taken from the navigation parameter; it hosts the header button and supplies the window
    /// handle the file picker needs.
    /// </summary>
    private MainWindow? _window;
    private readonly ObservableCollection<SendFileRow> _files = new();
    private readonly ObservableCollection<PeerRow> _peers = new();
    private readonly ObservableCollection<PairedRow> _paired = new();
    private DnssdBrowser? _browser;
    private DispatcherTimer? _rebrowse;
    /// <summary>
    /// Non-null only while a send runs; Update reads it to keep Send and Clear disabled, and
    /// Cancel_Click cancels it.
    /// </summary>
    private CancellationTokenSource? _sending;

    /// <summary>
    /// Reads LinkService.Current on every access rather than keeping a copy.
    /// </summary>
    private static LinkService Link => LinkService.Current;

    public SendPage()
    {
        InitializeComponent();
        Detail.Text = SectionText.Detail(Section.Send);
        FileList.ItemsSource = _files;
        PeerList.ItemsSource = _peers;
        PairedList.ItemsSource = _paired;

        ReceiveNote.Text = SectionText.ReceiveNote;
        FirewallNote.Text = SectionText.FirewallNote;
    }

    private async void ShowNetworkKind()
    {
        // NetworkKind.Connected runs on the thread pool so the UI thread isn't held, and the info
        // bar opens only when PublicWarning returns a message.
        string? warning = NetworkKind.PublicWarning(await Task.Run(NetworkKind.Connected));
        PublicNote.Message = warning ?? "";
        PublicNote.IsOpen = warning is not null;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _window = e.Parameter as MainWindow;
        var pick = new Button { Content = "Choose files…" };
        pick.Click += Pick_Click;
        _window?.SetAction(pick);

        VisibleSwitch.IsOn = Link.Visible;
        // Sample mode returns before any browser or timer is made, so nothing real is discovered
        // and OnNavigatedFrom has nothing to stop.
        if (TestHook.Sample())
        {
            ShowSample();
            return;
        }
        ShowNetworkKind();
        ShowProblem();

        _browser = new DnssdBrowser();
        // The handlers are attached before the first Browse so no early result is missed, and each
        // change is queued onto the page's dispatcher because the bound collections are changed
        // there.
        _browser.Found += p => DispatcherQueue.TryEnqueue(() => Add(p));
        _browser.Lost += n => DispatcherQueue.TryEnqueue(() => Remove(n));
        ShowPaired();
        Browse();

        // Browsing is restarted every 10 seconds until OnNavigatedFrom stops the timer.
        _rebrowse = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _rebrowse.Tick += (_, _) => Browse();
        _rebrowse.Start();

        var test = TestHook.SendArgs();
        if (test is not null)
        {
            // A scripted send returns early, so the code demo hook below is not attached.
            TestSend(test.Value.peer, test.Value.files);
            return;
        }
        if (TestHook.Demo() == "code")
        {
            Loaded += DemoCode;
        }
    }

    /// <summary>
    /// Nearby sample peers count as paired when their Id appears in the sample paired list; in the
    /// code demo the last peer is selected, matching the peer DemoCode names.
    /// </summary>
    private void ShowSample()
    {
        VisibleSwitch.IsOn = true;
        foreach (var (path, bytes) in SampleData.SendFiles())
        {
            _files.Add(new SendFileRow(path, bytes));
        }
        var paired = SampleData.Paired();
        foreach (var p in SampleData.Nearby())
        {
            _peers.Add(new PeerRow(p, paired.Any(r => r.Id == p.Id)));
        }
        foreach (var r in paired)
        {
            _paired.Add(new PairedRow(r));
        }
        NoPeers.Visibility = NoPaired.Visibility = Visibility.Collapsed;
        PeerList.SelectedIndex = TestHook.Demo() == "code" ? _peers.Count - 1 : 0;
        Update();
        if (TestHook.Demo() == "code")
        {
            Loaded += DemoCode;
        }
    }

    private async void DemoCode(object sender, RoutedEventArgs e)
    {
        // Only shows the pairing dialog for the last listed peer; the typed code is discarded.
        await AskCode(_peers.Last().Peer.Name, null);
    }

    /// <summary>Put test files into the list and send them without showing the
    /// picker.</summary>
    private void TestSend(string to, string[] files)
    {
        foreach (var f in files)
        {
            _files.Add(new SendFileRow(Path.GetFullPath(f), null));
        }
        // Typing an address makes Target parse it, because Address_TextChanged clears any peer
        // selection.
        AddressBox.Text = to;
        Update();
        Send_Click(this, new RoutedEventArgs()); // paths are already local, no picker
    }

    private void ShowPaired()
    {
        // Rebuilt from scratch each time, sorted by name in current-culture, case-insensitive
        // order.
        _paired.Clear();
        foreach (var r in Link.Client.PairedAll()
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            _paired.Add(new PairedRow(r));
        }
        NoPaired.Visibility = _paired.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        // The Forget button carries the device id in its Tag; anything else is ignored.
        if ((sender as Button)?.Tag is not string id)
        {
            return;
        }
        Link.Client.Forget(id);
        ShowPaired();
        // The nearby row is replaced rather than changed so the collection raises a change and the
        // list shows the device as unpaired.
        int i = _peers.ToList().FindIndex(r => r.Peer.Id == id);
        if (i >= 0)
        {
            _peers[i] = new PeerRow(_peers[i].Peer, false);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _rebrowse?.Stop();
        _browser?.Dispose();
        // With the browser null, a later timer tick reaching Browse does nothing.
        _browser = null;
    }

    private void Browse()
    {
        try
        {
            _browser?.Restart();
        }
        catch (Exception ex) when (ex is LinkException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Only these three failure kinds become text in the empty-list note; any other
            // exception propagates.
            NoPeers.Text = "Can't look for nearby Zofles: " + ex.Message + ". Type an address instead.";
        }
    }

    private void Add(NearbyPeer p)
    {
        if (p.V != ZenvadorLink.V || p.Id == Link.Me.Id || p.Id.Length == 0)
        {
            return; // another build's traffic or our own
        }
        var row = new PeerRow(p, Link.Client.Paired(p.Id) is not null);
        // A device already listed under the same Id keeps one row, updated in place.
        int i = _peers.ToList().FindIndex(r => r.Peer.Id == p.Id);
        if (i >= 0)
        {
            // Replacing the selected item can drop the selection, so it is set again.
            bool selected = PeerList.SelectedIndex == i;
            _peers[i] = row;
            if (selected)
            {
                PeerList.SelectedIndex = i;
            }
        }
        else
        {
            _peers.Add(row);
        }
        NoPeers.Visibility = Visibility.Collapsed;
    }

    private void Remove(string instance)
    {
        // Rows are matched by Instance, not Id, and copied first so removing doesn't change the
        // sequence being enumerated.
        foreach (var r in _peers.Where(r => r.Peer.Instance == instance).ToList())
        {
            _peers.Remove(r);
        }
        NoPeers.Visibility = _peers.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The removed peer may have been the target, so Send's state is rechecked.
        Update();
    }

    private async void Pick_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // "*" allows every file type; the picker in a desktop window must be tied to the window
        // handle first.
        picker.FileTypeFilter.Add("*");
        if (_window is not null)
        {
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_window));
        }
        var files = await picker.PickMultipleFilesAsync();
        foreach (var f in files)
        {
            // A path already queued is skipped, compared without case, and a cancelled picker adds
            // nothing.
            if (!_files.Any(r => string.Equals(r.Path, f.Path, StringComparison.OrdinalIgnoreCase)))
            {
                _files.Add(new SendFileRow(f.Path, null));
            }
        }
        Update();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        Update();
    }

    private void Peers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A chosen peer and a typed address are mutually exclusive. Clearing the box here fires
        // Address_TextChanged, which leaves the selection alone because the text is then empty.
        if (PeerList.SelectedItem is not null && AddressBox.Text.Length > 0)
        {
            AddressBox.Text = "";
        }
        Update();
    }

    private void Address_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (AddressBox.Text.Length > 0)
        {
            PeerList.SelectedItem = null;
        }
        Update();
    }

    private void Update()
    {
        int n = _files.Count;
        // With three files the title reads "To send · 3 · " followed by their total size from
        // Bytes.Format.
        FilesTitle.Text = n == 0 ? "To send"
            : "To send · " + n + " · " + Bytes.Format(_files.Sum(f => f.Bytes));
        NoFiles.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.IsEnabled = n > 0 && _sending is null;
        SendButton.IsEnabled = n > 0 && _sending is null && Target() is not null;
    }

    /// <summary>The chosen device, or what was typed as host:port. Null when neither
    /// is there.</summary>
    private (string Host, int Port, string Advertised, string Name)? Target()
    {
        if (PeerList.SelectedItem is PeerRow row)
        {
            return (row.Peer.Address, row.Peer.Port, row.Peer.Fp, row.Peer.Name);
        }
        string text = AddressBox.Text.Trim();
        int colon = text.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out int port) || port is <= 0 or > IPEndPoint.MaxPort)
        {
            return null;
        }
        // A typed target has no advertised fingerprint, and its display name is the typed text.
        return (text[..colon].Trim(['[', ']']), port, "", text);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (Target() is not { } target)
        {
            return;
        }
        _sending = new CancellationTokenSource();
        var ct = _sending.Token;
        SendButton.IsEnabled = ClearButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        SendProgress.Visibility = Visibility.Visible;
        SendProgress.IsIndeterminate = true;
        Status.Text = "Connecting to " + target.Name + "…";
        try
        {
            var (host, info) = await Reach(target.Host, target.Port,
                PeerList.SelectedItem is PeerRow row ? row.Peer : null, ct);
            // Pairing is looked up by the Id the device reports, so a typed address of an
            // already-paired device skips the code step.
            var peer = Link.Client.Paired(info.Id) ?? await Pair(host, target.Port, info,
                target.Advertised, ct);
            // Null means the code dialog was cancelled.
            if (peer is null)
            {
                Status.Text = "Not sent.";
                return;
            }
            Status.Text = "Getting the files ready…";
            var paths = _files.Select(f => f.Path).ToList();
            // The token only stops the task from starting; once running, each file is prepared to
            // completion.
            var files = await Task.Run(() => paths.Select(Outgoing.FromFile).ToList(), ct);
            // The first callback runs when the receiver is asked to accept, the second on
            // progress. Both are queued to the UI thread. For example, 25 MB of 100 MB shows 25,
            // and a zero total shows 100 instead of dividing by zero.
            var sent = await Link.Client.SendAsync(host, target.Port, peer, files, () =>
                DispatcherQueue.TryEnqueue(() => Status.Text = "Waiting for " + info.Name + " to accept…"),
                (sentBytes, total) => DispatcherQueue.TryEnqueue(() =>
            {
                SendProgress.IsIndeterminate = false;
                SendProgress.Value = total > 0 ? 100.0 * sentBytes / total : 100;
                Status.Text = "Sending to " + info.Name + ": " + Bytes.Format(sentBytes) + " of " + Bytes.Format(total);
            }), ct);
            Status.Text = sent.Count == 1 ? "Sent " + sent[0] + " to " + info.Name + "."
                : "Sent " + sent.Count + " files to " + info.Name + ".";
            // Only the files this send took go; any picked while it ran stay for the next one.
            foreach (var f in _files.Where(f => paths.Contains(f.Path)).ToList()) _files.Remove(f);
            // After a successful send the device is paired, so its nearby row is redrawn as
            // paired.
            int i = _peers.ToList().FindIndex(r => r.Peer.Id == info.Id);
            if (i >= 0)
            {
                _peers[i] = new PeerRow(_peers[i].Peer, true);
            }
            ShowPaired();
            TestHook.Write("send.txt", "sent " + string.Join("|", sent));
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Cancelled.";
        }
        catch (LinkException ex) when (ex.Code == "declined")
        {
            Status.Text = target.Name + " said no.";
        }
        catch (LinkException ex) when (ex.Code == "expired")
        {
            Status.Text = target.Name + " didn't answer in time.";
        }
        catch (LinkException ex)
        {
            Status.Text = ex.Message;
        }
        catch (IOException ex)
        {
            Status.Text = "Couldn't read a file: " + ex.Message;
        }
        finally
        {
            // A success was already written with its file list, so only other outcomes are written
            // here, including the early "Not sent." return.
            if (!Status.Text.StartsWith("Sent "))
            {
                TestHook.Write("send.txt", Status.Text);
            }
            // Clearing the source before Update is what re-enables the buttons.
            _sending = null;
            CancelButton.Visibility = Visibility.Collapsed;
            SendProgress.Visibility = Visibility.Collapsed;
            Update();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _sending?.Cancel();
    }

    /// <summary>Finds the device and what it says it is. A found device is tried at each of
    /// its addresses, the likeliest first (Dnssd.Rank), and the last failure is thrown when none
    /// answers; a typed address is reached as it is.</summary>
    private static async Task<(string host, DeviceInfo info)> Reach(string host, int port,
        NearbyPeer? peer, CancellationToken ct)
    {
        var addresses = new List<IPAddress>();
        if (peer is not null)
        {
            // The advertised address comes first, then whatever the host name resolves to; a
            // failed lookup still leaves the advertised address to try.
            if (IPAddress.TryParse(peer.Address, out var address))
            {
                addresses.Add(address);
            }
            try
            {
                if (peer.Host.Length > 0)
                {
                    addresses.AddRange(await Dns.GetHostAddressesAsync(peer.Host, ct));
                }
            }
            catch (SocketException)
            {
                // The address the device advertised may still answer.
            }
        }
        LinkException? failed = null;
        foreach (var address in Dnssd.Rank(addresses, Dnssd.LanAddress()))
        {
            try
            {
                // The first address that answers wins. Only network and timeout errors move on to
                // the next; any other LinkException leaves at once.
                return (address.ToString(), await Link.Client.InfoAsync(address.ToString(), port, ct));
            }
            catch (LinkException ex) when (ex.Code is "network" or "timeout")
            {
                failed = ex;
            }
        }
        if (failed is not null)
        {
            throw failed;
        }
        // Reached only when no address was collected, as for a typed target, so the host is tried
        // as given.
        return (host, await Link.Client.InfoAsync(host, port, ct));
    }

    /// <summary>Pairs with a device that isn't paired yet: it shows a code, which is
    /// typed here until it matches or the tries run out. Null when no code is given.</summary>
    private async Task<PairedReceiver?> Pair(string host, int port, DeviceInfo info,
        string advertisedFp, CancellationToken ct)
    {
        Status.Text = info.Name + " is showing a 6-digit code.";
        // An empty fingerprint, as from a typed address, is passed as null.
        var pairing = await Link.Client.PairStartAsync(host, port, info,
            advertisedFp.Length > 0 ? advertisedFp : null, ct);
        string? wrong = null;
        while (true)
        {
            string? code = await AskCode(info.Name, wrong);
            if (code is null)
            {
                return null;
            }
            try
            {
                return await Link.Client.PairConfirmAsync(host, port, pairing, code, ct);
            }
            catch (WrongCode ex) when (ex.TriesLeft > 0)
            {
                // With one try left this reads "1 try left." When no tries remain, the WrongCode
                // is not caught and leaves Pair.
                wrong = $"That code didn't match. {ex.TriesLeft} {(ex.TriesLeft == 1 ? "try" : "tries")} left.";
            }
        }
    }

    private async Task<string?> AskCode(string name, string? wrong)
    {
        // In test mode without a demo, the code is read from code-in.txt instead of asking.
        if (TestHook.On && TestHook.Demo() is null)
        {
            return await TestHook.Take("code-in.txt", CancellationToken.None);
        }
        var box = new TextBox
        {
            PlaceholderText = "6-digit code",
            MaxLength = 6,
            InputScope = new InputScope
            {
                Names = { new InputScopeName(InputScopeNameValue.Number) },
            },
        };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = "Type the code " + name + " is showing.",
            TextWrapping = TextWrapping.Wrap,
        });
        if (wrong is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = wrong,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            });
        }
        stack.Children.Add(box);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = (XamlRoot.Content as FrameworkElement)?.RequestedTheme
                ?? ElementTheme.Default,
            Title = "Pair with " + name,
            Content = stack,
            PrimaryButtonText = "Pair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // MaxLength caps the input at six characters, and Pair is enabled only when all six are
        // ASCII digits.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled =
            box.Text.Length == 6 && box.Text.All(char.IsAsciiDigit);
        // Cancel, or any other way the dialog closes, returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }

    private void Visible_Toggled(object sender, RoutedEventArgs e)
    {
        // Toggled also fires when OnNavigatedTo sets IsOn, so the value is written only when it
        // actually differs.
        if (Link.Visible != VisibleSwitch.IsOn)
        {
            Link.Visible = VisibleSwitch.IsOn;
        }
        ShowProblem();
    }

    private void ShowProblem()
    {
        // A reported problem replaces the receive note; with none, the default text comes back.
        string? problem = Link.Problem;
        if (problem is not null)
        {
            ReceiveNote.Text = "Can't receive right now: " + problem;
            return;
        }
        ReceiveNote.Text = SectionText.ReceiveNote;
    }

    private void OpenReceived_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer opens it even before anything has been received.
        Directory.CreateDirectory(Link.ReceivedDir);
        Process.Start("explorer.exe", Link.ReceivedDir);
    }
}
