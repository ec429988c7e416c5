/*
 * Turns one loaded X509Certificate2 into a flat record of display values. From reads names,
 * serial, validity and signature algorithm from the certificate, and key size and public-key OID
 * from CertificateStore's static helpers. IsExpired is recomputed from the clock on every read and
 * ignores NotBefore, so a certificate that is not yet valid reports false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Core;

/// <summary>
/// Stored certificate metadata shown in the RemoteSignature desktop client UI.
/// </summary>
public sealed record CertificateInfo(
    string Container,
    string CommonName,
    string Subject,
    string Issuer,
    string SerialNumberHex,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    int KeySizeBits,
    string SignatureAlgorithmOid,
    string SignatureAlgorithmFriendlyName,
    string PublicKeyAlgorithmOid,
    string Sha256FingerprintHex)
{
    /// <summary>True when the certificate is past its notAfter time (UTC clock).</summary>
    public bool IsExpired => DateTimeOffset.UtcNow > NotAfter;

    /// <summary>Derive the metadata from a certificate stored under `container`.</summary>
    public static CertificateInfo From(string container, X509Certificate2 cert)
    {
        // The hash is taken over the DER bytes, so 32 bytes become 64 uppercase hex characters
        // without separators; PEM and DER files of one certificate give the same value.
        byte[] sha256 = SHA256.HashData(cert.RawData);
        return new CertificateInfo(
            container,
            cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            cert.Subject,
            cert.Issuer,
            cert.SerialNumber,
            cert.NotBefore,
            cert.NotAfter,
            CertificateStore.KeySize(cert),
            cert.SignatureAlgorithm.Value ?? "",
            cert.SignatureAlgorithm.FriendlyName ?? "",
            CertificateStore.PublicKeyAlgorithmOid(cert) ?? "",
            Convert.ToHexString(sha256));
    }
}
