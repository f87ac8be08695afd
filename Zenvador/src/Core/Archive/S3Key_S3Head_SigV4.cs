using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenvador.Core.Archive;

public sealed record S3Key(
    string Endpoint,
    string Bucket,
    string AccessKeyId,
    string SecretAccessKey,
    string Region = "auto");

/// <summary>HEAD result: size, ETag, and the user metadata object carried.</summary>
public sealed record S3Head(long Bytes, string ETag, IReadOnlyDictionary<string, string> Meta);

/// <summary>
/// SigV4 signing with query params and path encoded explicitly (R2 rejects a mismatch —
/// 403 SignatureDoesNotMatch).
/// </summary>
public static class SigV4
{
    public static string Hex(byte[] b) => Convert.ToHexStringLower(b);

    public static string Sha256Hex(byte[] b) => Hex(SHA256.HashData(b));

    static byte[] Hmac(byte[] key, string s) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(s));

    /// <summary>Percent-encode per SigV4 spec (unreserved chars kept).</summary>
    public static string Encode(string s, bool slashes = false)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            var c = (char)b;
            // Each UTF-8 byte is tested on its own, so a multi-byte character always becomes
            // several %XX escapes. Only ASCII letters, digits, `-_.~`, and `/` when kept, pass
            // through. For example, "a b/é" encodes to "a%20b/%C3%A9" with slashes.
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~' || slashes && c == '/')
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    public static string Authorization(
        string method, string path, IEnumerable<KeyValuePair<string, string>> query,
        IDictionary<string, string> headers, string payloadHash,
        string accessKey, string secret, string region, DateTime nowUtc)
    {
        var shortDate = nowUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // Pairs are sorted after encoding, by key and then by value, with ordinal comparison. For
        // example, b=2&a=1 becomes a=1&b=2.
        var canonQuery = string.Join("&", query
            .Select(kv => (Encode(kv.Key, false), Encode(kv.Value, false)))
            .OrderBy(kv => kv.Item1, StringComparer.Ordinal)
            .ThenBy(kv => kv.Item2, StringComparer.Ordinal)
            .Select(kv => $"{kv.Item1}={kv.Item2}"));

        var names = headers.Keys.Select(k => k.ToLowerInvariant()).OrderBy(k => k, StringComparer.Ordinal).ToList();
        // Two headers whose names differ only by case would collide here and throw.
        var lower = headers.ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => kv.Value.Trim());
        var canonHeaders = string.Concat(names.Select(n => $"{n}:{lower[n]}\n"));
        var signedHeaders = string.Join(";", names);

        var canonical = $"{method}\n{Encode(path, true)}\n{canonQuery}\n{canonHeaders}\n{signedHeaders}\n{payloadHash}";
        var scope = $"{shortDate}/{region}/s3/aws4_request";
        // `headers` must contain x-amz-date, and its day must equal `nowUtc`'s date or the scope
        // won't match.
        var sts = $"AWS4-HMAC-SHA256\n{lower["x-amz-date"]}\n{scope}\n{Sha256Hex(Encoding.UTF8.GetBytes(canonical))}";

        // The key is derived in the order date, region, service, terminator; changing that order
        // breaks every signature.
        var key = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + secret), shortDate), region), "s3"), "aws4_request");
        var sig = Hex(Hmac(key, sts));
        return $"AWS4-HMAC-SHA256 Credential={accessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={sig}";
    }
}
