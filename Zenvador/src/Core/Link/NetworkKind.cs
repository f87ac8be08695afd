namespace Zenvador.Core.Link;

/// <summary>Reads which Windows network category this PC is connected to. Discovery by other devices
/// needs a private network, so an all-public connection gets a warning. A laptop can be on more than
/// one network at once, so a list, not one answer.</summary>
public static class NetworkKind
{
    /// <summary>one connected network and whether Windows calls it public</summary>
    public sealed record Network(string Name, bool IsPublic);

    /// <summary>what this PC is connected to. Empty when there is no connection or COM could not build
    /// the manager; the two look the same here.</summary>
    // NetworkListManager over COM rather than Windows.Networking.Connectivity.
    public static List<Network> Connected()
    {
        // Starts empty so a COM failure or no connection both return an empty list rather than
        // null.
        List<Network> networks = new();
        try
        {
            // NetworkListManager is created by CLSID and called late-bound through dynamic, so a
            // missing member fails at run time and is swallowed below.
            dynamic manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"))!)!;
            // The argument 1 asks GetNetworks for connected networks only; category 0 is read as
            // public.
            foreach (dynamic net in manager.GetNetworks(1))
                networks.Add(new Network((string)net.GetName(), (int)net.GetCategory() == 0));
        }
        catch (Exception)
        {
        }
        // Any exception leaves whatever was added before it, so a partial list is possible.
        return networks;
    }

    /// <summary>Names the fix and lists every network, or null when there is no network or any of them
    /// is private.</summary>
    public static string? PublicWarning(IReadOnlyCollection<Network> networks) =>
        networks.Count > 0 && networks.All(n => n.IsPublic)
            ? $"This PC is on a Public network ({string.Join(", ", networks.Select(n => n.Name))}), so other devices can't reach Zenvador here. On your own Wi-Fi, open Settings > Network & internet, pick the network and choose Private. Sending from this PC still works."
            : null;
}
