using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Zenvador.Core.Link;

namespace Zenvador.Pages;

public sealed partial class SectionPage : Page
{
    public SectionPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast throws if navigation passes no Section or another type; a null parameter fails
        // here when Section is a value type.
        var section = (Section)e.Parameter;
        Heading.Text = SectionText.Title(section);
        Detail.Text = SectionText.Detail(section);
        Coming.Text = SectionText.Coming(section);
    }
}
/// <summary>One thing waiting to be sent: a path and how big it is.</summary>
public sealed class SendFileRow
{
    public SendFileRow(string path, long? bytes = null)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        // With no size given the file is read from disk, which throws if the path is missing or is
        // a directory.
        Bytes = bytes ?? new System.IO.FileInfo(path).Length;
    }

    public string Path { get; }
    public string Name { get; }
    public long Bytes { get; }
    public string Size => Core.Bytes.Format(Bytes);
}

/// <summary>
/// A Zenvador device on the network.
/// </summary>
public sealed class PeerRow
{
    bool isPaired;
    public PeerRow(NearbyPeer peer, bool paired)
    {
        isPaired = paired;
        Peer = peer;
    }
    public NearbyPeer Peer { get; }
    public string Title => Peer.Name;
    /// <summary>
    /// The pairing state is fixed when the row is built; a later pairing needs a new row.
    /// </summary>
    public string Note => OsName(Peer.Os) + " · " + (isPaired ? "paired" : "asks for a code the first time");

    /// <summary>
    /// Unknown or differently cased system names fall back to "Zenvador" rather than failing.
    /// </summary>
    internal static string OsName(string os) => os switch
    {
        "windows" => "Windows",
        "android" => "Android",
        "ios" => "iPhone",
        "ipados" => "iPad",
        "macos" => "Mac",
        _ => "Zenvador",
    };
}

/// <summary>
/// A receiver already paired: a send goes through without a code.
/// </summary>
public sealed class PairedRow
{
    PairedReceiver receiver;
    /// <summary>
    /// Id is copied once here, while Title and Note read the receiver each time.
    /// </summary>
    public PairedRow(PairedReceiver r) { receiver = r; Id = receiver.Id; }
    public string Id { get; }
    public string Title => receiver.Name;
    public string Note => PeerRow.OsName(receiver.Os) + " · sends without a code";
}
