using System.Collections.Generic;
using System.Linq;

namespace Zenvador.Core.Link;

/// <summary>What the receiving side shows when another device offers files.</summary>
public sealed record IncomingOffer(
    string Id,
    DeviceInfo From,
    IReadOnlyList<string> Names,
    IReadOnlyList<long> Sizes
)
{
    /// <summary>
    /// Sums every size, so it is zero for an offer with no files.
    /// </summary>
    public long Total => Sizes.Sum();
}

/// <summary>
/// Everything the link says while it runs. Each member does nothing unless an
/// implementation overrides it.
/// </summary>
public interface ILinkEvents
{
    /// <summary>Someone is pairing with us. <paramref name="code" /> is what they must type.</summary>
    void OnPairing(string pid, DeviceInfo sender, string code)
    {
    }

    /// <summary>Pairing with <paramref name="sender" /> succeeded.</summary>
    void OnPaired(DeviceInfo sender)
    {
    }

    /// <summary>Files are waiting for an answer.</summary>
    void OnOffer(IncomingOffer offer)
    {
    }

    /// <summary>Bytes, across every file, as they arrive or as they are sent.</summary>
    void OnProgress(string offerId, long received, long total)
    {
    }

    /// <summary>One file finished, saved as <paramref name="name" />.</summary>
    void OnSaved(string offerId, string name)
    {
    }

    /// <summary>Nothing more is coming for this offer; <paramref name="state" /> says how it ended.</summary>
    void OnFinished(string offerId, string state)
    {
    }
}
