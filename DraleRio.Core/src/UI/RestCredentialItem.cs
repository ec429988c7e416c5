/*
 * Wraps a credential from RestService with the values read from its DER certificate, for display
 * in a selection list. From parses the certificate once and reads the subject's simple name, the
 * subject serialNumber RDN and the certificate's serial number. It then disposes the certificate
 * and keeps only the raw bytes and the extracted strings. The display properties add localized
 * labels to these values and give empty text when a value is missing. Container derives the local
 * name that signing uses.
 */
using System.Security.Cryptography.X509Certificates;
using DraleRio.Core.Rest;

namespace DraleRio.Core.UI;

/// One REST credential, enriched with the data extracted from its certificate
/// (commonName, holderId, serialNumberHex, validity).
///
/// Container comes from the certificate: <see cref="CommonName"/> when it exists, otherwise
/// <see cref="HolderId"/>, passed through <see cref="SanitizeContainerName"/>.
///
/// A credential with no certificate yields no item (see <see cref="From"/>).
public sealed class RestCredentialItem
{
    public RestService.CredentialInfo Info { get; }
    public byte[] CertificateDer { get; }
    public string CredentialId => Info.CredentialID;

    public string CommonName { get; }
    public string HolderId { get; }
    public string SerialNumberHex { get; }
    public DateTimeOffset NotAfter { get; }

    /// The certificate's validity period has elapsed.
    public bool IsExpired => DateTimeOffset.UtcNow > NotAfter;

    /// The local container name signing will use for this credential —
    /// the certificate's CommonName or, if absent, the HolderId, sanitized.
    public string Container => SanitizeContainerName(
        string.IsNullOrWhiteSpace(CommonName) ? HolderId : CommonName);

    /// <summary>
    /// An empty HolderId gives an empty string, not a bare label, so the line can collapse in the
    /// view.
    /// </summary>
    public string HolderIdText => string.IsNullOrEmpty(HolderId)
        ? "" : Localizer.L("rest.select.holderId") + ": " + HolderId;

    public string SerialText => string.IsNullOrEmpty(SerialNumberHex)
        ? "" : Localizer.L("rest.select.serial") + ": " + SerialNumberHex;

    /// <summary>
    /// Converts NotAfter to local time and formats it with the current culture's short date pattern
    /// "d".
    /// </summary>
    public string ValidUntilText => Localizer.L("rest.select.validUntil", NotAfter.ToLocalTime().ToString("d"));

    /// <summary>
    /// Compares against the clock each time it is read, so the text can change while an item stays
    /// on screen.
    /// </summary>
    public string ExpiredText => IsExpired
        ? Localizer.L("rest.select.expired")
        : "";

    /// Marks the credential currently in use.
    public bool IsCurrent { get; set; }

    /// <summary>
    /// IsCurrent is settable but raises no change notification, so set it before the item is bound.
    /// </summary>
    public string InUseText => IsCurrent
        ? Localizer.L("rest.select.inUse")
        : "";

    private RestCredentialItem(RestService.CredentialInfo info, byte[] der, string commonName, string holderId, string serialHex, DateTimeOffset notAfter)
    {
        Info = info;
        CertificateDer = der;
        CommonName = commonName;
        HolderId = holderId;
        SerialNumberHex = serialHex;
        NotAfter = notAfter;
    }

    /// Builds the item from the credential's info, extracting whatever it can from
    /// the certificate. Returns null if the certificate is absent or invalid.
    public static RestCredentialItem? From(RestService.CredentialInfo info)
    {
        var der = info.CertificateDer;
        // A credential without certificate bytes is dropped before any parsing is attempted.
        if (der is null || der.Length == 0) return null;

        X509Certificate2 cert;
        try
        {
            // An unparseable certificate makes the constructor throw CryptographicException, which
            // becomes a null item rather than an error.
            cert = new X509Certificate2(der);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }

        using (cert)
        {
            // A missing simple name becomes an empty string, which later makes Container fall back
            // to HolderId.
            var cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "";
            var holderId = ExtractRdn(cert, "2.5.4.5"); // serialNumber
            // X509Certificate2.SerialNumber is a hex string; ColonHex only regroups it for
            // display.
            var serial = ColonHex(cert.SerialNumber);
            return new RestCredentialItem(info, der, cn, holderId, serial, cert.NotAfter);
        }
    }

    private static string ExtractRdn(X509Certificate2 cert, string oid)
    {
        try
        {
            // Returns the value of the first single-valued RDN, in this enumeration order, whose
            // attribute type matches the OID; a multi-valued RDN (CN+serialNumber) is skipped, and
            // no match gives an empty string.
            foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
                    return rdn.GetSingleElementValue() ?? "";
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Malformed DN — not the caller's problem, just return empty.
        }
        return "";
    }

    private static string ColonHex(string hex)
    {
        // Splits the string into two-character groups joined by colons, e.g. "0A1B2C" becomes
        // "0A:1B:2C".
        if (string.IsNullOrEmpty(hex)) return "";
        var pairs = Enumerable.Range(0, hex.Length / 2)
            .Select(i => hex.Substring(i * 2, 2));
        return string.Join(":", pairs);
    }

    /// Replaces characters not allowed in a container name (/\:*?"&lt;&gt;| and control
    /// characters) with '_' and falls back to "certificat" if the name ends up empty.
    public static string SanitizeContainerName(string raw)
    {
        const string ForbiddenChars = "/\\:*?\"<>|";
        // Each forbidden or control character becomes '_' before trimming, e.g. "Doe/Jane" gives
        // "Doe_Jane"; a null or all-whitespace input trims to empty and then gets the "certificat"
        // fallback.
        var cleaned = new string((raw ?? "")
            .Select(c => ForbiddenChars.Contains(c) || char.IsControl(c) ? '_' : c)
            .ToArray()).Trim();
        return string.IsNullOrEmpty(cleaned) ? "certificat" : cleaned;
    }
}
