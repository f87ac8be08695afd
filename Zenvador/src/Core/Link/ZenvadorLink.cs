using System.Security.Cryptography;
using System.Text;

namespace Zenvador.Core.Link;

/// <summary>Frozen wire constants for Zenvador Link v1. Change a value only with a v bump.</summary>
public static class ZenvadorLink
{
    /// <summary>
    /// Wire version; every constant and proof string below belongs to v1.
    /// </summary>
    public const int V = 1;
    public const string ServiceType = "_zenvador-link._tcp";
    /// <summary>File bytes per frame.</summary>
    public const int Chunk = 4 * 1024 * 1024;
    /// <summary>A frame above this is malformed.</summary>
    public const int MaxChunk = 16 * 1024 * 1024;
    /// <summary>
    /// Pairing window in seconds, and the number of wrong codes allowed within it.
    /// </summary>
    public const int PairSeconds = 120;
    public const int PairTries = 5;
    /// <summary>
    /// An offer not answered within ten minutes lapses.
    /// </summary>
    public const int OfferSeconds = 600;
    /// <summary>Keep this much free on the target volume; refuse offers that would cross it.</summary>
    public const long SpareBytes = 100L << 20;

    /// <summary>Lowercase hex SHA-256.</summary>
    public static string Sha256(byte[] bytes) => Hex(SHA256.HashData(bytes));
    /// <summary>Hashes UTF-8 bytes, not UTF-16 code units.</summary>
    public static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Streams the file, so a large file is hashed without being read into memory.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Hex(SHA256.HashData(stream));
    }

    /// <summary>
    /// The code is the HMAC key as ASCII bytes; the message is UTF-8. Both sides must hex-encode in
    /// lowercase for Same to match.
    /// </summary>
    public static string Mac(string code, string msg) => Hex(HMACSHA256.HashData(Encoding.ASCII.GetBytes(code), Encoding.UTF8.GetBytes(msg)));

    /// <summary>The phone's first push proves it read the code with a key the PC can derive.</summary>
    public static string PairProof(string code, string pid, string senderId, string fp) => Mac(code, $"zenvador-link-v1|pair|{pid}|{senderId}|{fp}");
    /// <summary>An already-paired phone proves it with the pairing token, so a stranger cannot.</summary>
    public static string PairedProof(string code, string pid, string token) => Mac(code, $"zenvador-link-v1|paired|{pid}|{token}");
    /// <summary>
    /// Constant-time compare, so timing does not reveal how many leading characters of a proof
    /// matched; unequal lengths return false.
    /// </summary>
    public static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Uniform 0..999999, zero-padded, from the CSPRNG.</summary>
    public static string Code() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    /// <summary>
    /// Returns twice as many hex characters as bytes requested: RandomHex(8) gives 16.
    /// </summary>
    public static string RandomHex(int bytes) => Hex(RandomNumberGenerator.GetBytes(bytes));
    /// <summary>base64url, no padding.</summary>
    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Lowercase, matching the fingerprints and proofs that Same compares.
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
