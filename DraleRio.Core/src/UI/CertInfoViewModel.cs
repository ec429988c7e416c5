/*
 * Backs the certificate details window: the stored certificate's metadata turned into the lines it
 * shows — names, serial, the validity period (marked when expired), key size, signature algorithm
 * and the SHA-256 fingerprint in colon-separated pairs.
 */
namespace DraleRio.Core.UI;

/// <summary>The certificate details window's values.</summary>
public sealed class CertInfoViewModel(CertificateInfo info)
{
    public CertificateInfo Info { get; } = info ?? throw new ArgumentNullException(nameof(info));

    public string CommonName => Info.CommonName;
    public string Subject => Info.Subject;
    public string Issuer => Info.Issuer;
    public string Serial => Info.SerialNumberHex;

    /// <summary>From and to in the local short date form, with the expired suffix once past.</summary>
    public string ValidityText =>
        $"{Info.NotBefore.ToLocalTime():d} – {Info.NotAfter.ToLocalTime():d}"
        + (Info.IsExpired ? Localizer.L("certinfo.expiredSuffix") : "");

    /// <summary>"2048 bit"; empty when the key type is unknown (size 0).</summary>
    public string KeySizeText => Info.KeySizeBits > 0 ? Localizer.L("certinfo.keySizeBits", Info.KeySizeBits) : "";

    /// <summary>The algorithm's name with its OID, or the OID alone when it has no name.</summary>
    public string SignatureAlgorithmText => string.IsNullOrEmpty(Info.SignatureAlgorithmFriendlyName)
        ? Info.SignatureAlgorithmOid
        : $"{Info.SignatureAlgorithmFriendlyName} ({Info.SignatureAlgorithmOid})";

    /// <summary>The fingerprint as colon-separated byte pairs.</summary>
    public string FingerprintText => string.Join(":", Enumerable.Range(0, Info.Sha256FingerprintHex.Length / 2)
        .Select(i => Info.Sha256FingerprintHex.Substring(i * 2, 2)));
}
