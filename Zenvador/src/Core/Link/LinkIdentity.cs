using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Zenvador.Core.Link;

/// <summary>This PC's durable cert, reused across runs; replacing it changes the fingerprint every
/// paired phone pinned.</summary>
public sealed class LinkIdentity
{
    /// <remarks>Extra entropy for the DPAPI seal of the stored PFX.</remarks>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("zenvador-link-v1");

    public X509Certificate2 Certificate { get; }
    /// <summary>SHA-256 of the DER cert, lowercase hex.</summary>
    public string Fp { get; }
    /// <summary>
    /// The first 16 hex characters, or 64 bits, of the fingerprint.
    /// </summary>
    public string Id => Fp[..16];

    private LinkIdentity(X509Certificate2 cert)
    {
        Certificate = cert;
        Fp = ZenvadorLink.Sha256(cert.RawData);
    }

    public static LinkIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            // Sealed with DPAPI for the current Windows user, so another user or machine cannot
            // unseal it and falls through to a new identity.
            try { return new LinkIdentity(X509CertificateLoader.LoadPkcs12(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser), null, X509KeyStorageFlags.UserKeySet)); }
            catch (CryptographicException) { }  // not a file this build wrote; fall through and mint a fresh one over it
        }

        // P-256 key; the cert is valid for ten years.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=zenvador-link", key, HashAlgorithmName.SHA256);
        // Backdated five minutes so a peer whose clock runs slightly behind still accepts the
        // cert.
        DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        using X509Certificate2 self = request.CreateSelfSigned(notBefore, notBefore.AddYears(10));

        // The PFX is exported and sealed before `self` is disposed.
        byte[] pfx = self.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Overwrites any unreadable file, which changes Fp for every paired phone.
        File.WriteAllBytes(path, ProtectedData.Protect(pfx, Entropy, DataProtectionScope.CurrentUser));

        // Loaded back from the same PFX so the returned cert owns a key that outlives the disposed
        // one.
        return new LinkIdentity(X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet));
    }
}
