namespace Zenvador.Core.Link;

/// <summary>State of a pairing attempt: its pairing id, the fingerprint seen, and the
/// receiver's device info.</summary>
public sealed record Pairing(string Pid, string FpSeen, DeviceInfo Receiver);

/// <summary>Thrown when a pairing code is rejected. <para><see cref="TriesLeft"/> is the
/// number of remaining attempts.</para></summary>
public sealed class WrongCode(int triesLeft, string message) : LinkException(message)
{
    /// <summary>
    /// Set once from the constructor argument; nothing here checks its range or counts it down.
    /// </summary>
    public int TriesLeft { get; } = triesLeft;
}
