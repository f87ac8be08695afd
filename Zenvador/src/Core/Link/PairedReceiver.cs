namespace Zenvador.Core.Link;

/// <summary>A paired receiver as remembered by the sender: id, display name, OS, cert
/// fingerprint, and token.</summary>
public sealed record PairedReceiver(string Id, string Name, string Os, string Fp, string Token);
