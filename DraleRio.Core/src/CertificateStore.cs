/*
 * Keeps certificates as one .cer file per container name inside a single per-user folder, fixed at
 * construction. Every read goes through PathFor to map a container to its file, then Load, which
 * reads the bytes, turns PEM or DER into DER with DetectAndDecode and builds an X509Certificate2.
 * List, Find, DerBytes, Info and DisplayName all build on Load. Save goes the other way, turning
 * DER into PEM text with ToPem, so files it writes take the PEM branch when read back. Nothing is
 * cached, so every call reads the folder or file afresh.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DraleRio.Core;

/// <summary>
/// Managed-directory certificate store primitives for the RemoteSignature desktop client.
/// </summary>
public sealed class CertificateStore
{
    /// <summary>
    /// Managed directory for consented certificates:
    /// <c>%LOCALAPPDATA%\DraleRio\certificate\&lt;container&gt;.cer</c>.
    /// </summary>
    public string Directory { get; }

    public CertificateStore(string? directory = null)
    {
        // A null directory selects DefaultDirectory(); a given path is used as is and is not
        // created here, so writes rely on Save calling EnsureDirectory.
        Directory = directory ?? DefaultDirectory();
    }

    /// <summary>The default per-user managed directory:
    /// <c>%LOCALAPPDATA%\DraleRio\certificate</c>.</summary>
    public static string DefaultDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRio", "certificate");

    /// <summary>Create the managed directory if it does not exist.</summary>
    public void EnsureDirectory()
    {
        // CreateDirectory also builds missing parent folders, so on first use both DraleRio and
        // certificate are created.
        if (!System.IO.Directory.Exists(Directory))
            System.IO.Directory.CreateDirectory(Directory);
    }

    /// <summary>
    /// List container identifiers stored locally: the <c>&lt;container&gt;</c> part of the
    /// <c>.cer</c> files in the managed directory, ordinal-sorted. Each one leads
    /// <see cref="PathFor"/> back to its file. Empty when the directory does not exist.
    /// </summary>
    public IReadOnlyList<string> ListContainers()
    {
        // Checking first avoids the exception EnumerateFiles throws for a missing folder and
        // yields an empty list instead.
        if (!System.IO.Directory.Exists(Directory))
            return [];
        // Ordinal order compares char codes, so "Zeta" sorts before "alpha"; a file named just
        // ".cer" yields an empty name, which the Where filter drops. "Ana M. Popescu.cer" is
        // listed as "Ana M. Popescu".
        return System.IO.Directory.EnumerateFiles(Directory, "*.cer")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Every stored certificate that loads, paired with its container name.
    /// Containers whose file cannot be decoded are skipped.
    /// </summary>
    public IReadOnlyList<StoredCertificate> List()
    {
        var result = new List<StoredCertificate>();
        // Files that exist but fail to decode are left out silently, so the result can be shorter
        // than ListContainers() with no sign of which ones were dropped.
        foreach (string container in ListContainers())
        {
            X509Certificate2? cert = Load(container);
            if (cert is not null)
                result.Add(new StoredCertificate(container, cert));
        }
        return result;
    }

    /// <summary>
    /// Load <c>container.cer</c> from the managed directory: a DER file (raw
    /// X.509 bytes) or a PEM file (<c>-----BEGIN CERTIFICATE-----</c> …
    /// <c>-----END CERTIFICATE-----</c> armor with base64 body) are both
    /// accepted. Returns null when the file is absent, malformed, or not an X.509
    /// certificate.
    /// </summary>
    public X509Certificate2? Load(string container)
    {
        // PathFor throws ArgumentException for an empty or whitespace container rather than
        // returning null, so here only a missing file gives null.
        string path = PathFor(container);
        if (!File.Exists(path))
            return null;

        // File.ReadAllBytes can still throw if the file is removed or locked after the check; only
        // decoding failures below become null.
        byte[]? der = DetectAndDecode(File.ReadAllBytes(path));
        if (der is null || der.Length == 0)
            return null;

        try
        {
            // Bytes that are valid base64 but not a certificate make the constructor raise
            // CryptographicException, which is turned into null.
            return new X509Certificate2(der);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>DER (raw X.509) bytes of the stored certificate, or null.</summary>
    public byte[]? DerBytes(string container) => Load(container)?.RawData;

    /// <summary>
    /// The stored certificate for `container` together with its container name, or null.
    /// </summary>
    public StoredCertificate? Find(string container)
    {
        // Follows the same null rules as Load; the container string is kept as given, not the
        // file name PathFor makes of it.
        X509Certificate2? cert = Load(container);
        return cert is null ? null : new StoredCertificate(container, cert);
    }

    /// <summary>
    /// Store certificate as <c>container.cer</c> (PEM text), creating the managed
    /// directory if needed.
    /// </summary>
    public void Save(string container, byte[] derBytes)
    {
        // Null is rejected up front, but an empty array is not: it is written as the two armor
        // lines with no body, which Load later reads back as null.
        if (derBytes is null)
            throw new ArgumentNullException(nameof(derBytes));

        // An existing file for the same container is overwritten, and the bytes are not checked to
        // be a certificate.
        EnsureDirectory();
        string pem = ToPem(derBytes);
        // UTF-8 without BOM.
        File.WriteAllText(PathFor(container), pem, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Delete `container`.cer from the managed directory if present (OS errors propagate).
    /// Does not touch certificates in the Windows CurrentUser\My or LocalMachine\My
    /// stores.
    /// </summary>
    public void Delete(string container)
    {
        string path = PathFor(container);
        // A missing file is not an error, so deleting the same container twice does nothing the
        // second time.
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>Delete every <c>.cer</c> container in the managed directory.</summary>
    public void DeleteAll()
    {
        // ListContainers returns a finished list before any delete runs, so removing files during
        // the loop does not disturb enumeration.
        foreach (string container in ListContainers())
            Delete(container);
    }

    /// <summary>
    /// Metadata for the certificate stored under `container`, or null when nothing is
    /// stored there.
    /// </summary>
    public CertificateInfo? Info(string container)
    {
        X509Certificate2? cert = Load(container);
        return cert is null ? null : CertificateInfo.From(container, cert);
    }

    /// <summary>
    /// The stored certificate's common name, falling back to the <c>container</c>
    /// name when there is none.
    /// </summary>
    public string DisplayName(string container)
    {
        string? cn = Info(container)?.CommonName;
        // Whitespace-only common names count as missing: a certificate with no CN stored as
        // "alice" displays as "alice", and so does a container with no loadable file.
        return string.IsNullOrWhiteSpace(cn) ? container : cn;
    }

    /// <summary>
    /// Raw RSA modulus bytes from a certificate's public key (big-endian; null for
    /// non-RSA keys).
    /// </summary>
    public static byte[]? ExtractRsaModulus(X509Certificate2 cert)
    {
        using var rsa = cert.GetRSAPublicKey();
        // GetRSAPublicKey gives null for non-RSA keys, which passes through as a null result; only
        // public parameters are exported, and the array stays valid after the key is disposed.
        return rsa?.ExportParameters(false).Modulus;
    }

    /// <summary>
    /// Public-key size in bits for RSA or ECDSA keys; 0 for any other key type.
    /// </summary>
    public static int KeySize(X509Certificate2 cert)
    {
        // RSA is tried first and ECDSA second; any other key algorithm falls through to 0.
        using var rsa = cert.GetRSAPublicKey();
        if (rsa is not null)
            return rsa.KeySize;
        using var ecdsa = cert.GetECDsaPublicKey();
        return ecdsa?.KeySize ?? 0;
    }

    /// <summary>Dotted-decimal OID of the certificate's public-key algorithm.</summary>
    public static string PublicKeyAlgorithmOid(X509Certificate2 cert) => cert.PublicKey.Oid.Value!;

    /// <summary>
    /// <c>&lt;Directory&gt;\&lt;container&gt;.cer</c>.
    /// </summary>
    internal string PathFor(string container)
    {
        // Only the last path segment is kept, dots included: "sub\Ana M. Popescu" maps to
        // Directory\Ana M. Popescu.cer, so "Ana M. Popescu" and "Ana M. Ionescu" keep their own
        // files, and a name that ListContainers gives maps back to the file it was listed from.
        string name = Path.GetFileName(container);
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("container must be a non-empty file-name-safe string", nameof(container));

        return Path.Combine(Directory, name + ".cer");
    }

    /// <summary>
    /// Decode a stored .cer file into raw DER bytes. A PEM armor (text containing
    /// <c>-----BEGIN CERTIFICATE-----</c>) has its base64 body extracted and decoded;
    /// anything else is treated as DER already. Returns null when nothing
    /// decodable is present.
    /// </summary>
    internal static byte[]? DetectAndDecode(byte[] fileBytes)
    {
        // An empty file returns null before fileBytes[0] is read.
        if (fileBytes.Length == 0)
            return null;

        // A leading 0x30 tag is unambiguous DER (stored certs are always SEQUENCE-rooted).
        if (fileBytes[0] == 0x30)
            return fileBytes;

        string asString;
        try
        {
            // Input not starting with 0x30 is treated as text; Encoding.UTF8 substitutes invalid
            // bytes by default, so binary input usually ends in the FormatException below, and
            // Trim drops surrounding line endings.
            asString = Encoding.UTF8.GetString(fileBytes).Trim();
        }
        catch
        {
            return null;
        }

        // The armor markers are removed wherever they appear, and all other text is left for the
        // base64 step.
        string body = asString
            .Replace("-----BEGIN CERTIFICATE-----", "", StringComparison.Ordinal)
            .Replace("-----END CERTIFICATE-----", "", StringComparison.Ordinal);

        var base64Only = new StringBuilder(body.Length);
        // Whitespace inside the body, including \r\n breaks, is stripped so base64 wrapped at any
        // width decodes.
        foreach (char c in body)
        {
            if (!char.IsWhiteSpace(c))
                base64Only.Append(c);
        }

        // Armor with no body, or text that was only whitespace, ends here.
        if (base64Only.Length == 0)
            return null;

        try
        {
            // Non-base64 characters or a bad length raise FormatException, which maps to null;
            // bytes that decode but are not a certificate are left for Load to reject.
            return Convert.FromBase64String(base64Only.ToString());
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Encode DER bytes as PEM text: <c>-----BEGIN CERTIFICATE-----</c>, base64
    /// wrapped at 64 columns, <c>-----END CERTIFICATE-----</c>, each line ending in a
    /// single <c>\n</c>.
    /// </summary>
    internal static string ToPem(byte[] der)
    {
        string base64 = Convert.ToBase64String(der);
        var sb = new StringBuilder();
        sb.Append("-----BEGIN CERTIFICATE-----\n");
        // A 1000-byte DER gives 1336 base64 characters (334 groups of 4), written as 20 lines of
        // 64 and a last line of 56; Math.Min stops the final slice at the end of the string.
        for (int i = 0; i < base64.Length; i += 64)
        {
            sb.Append(base64, i, Math.Min(64, base64.Length - i));
            sb.Append('\n');
        }
        sb.Append("-----END CERTIFICATE-----\n");
        return sb.ToString();
    }
}

/// <summary>
/// A certificate loaded from the managed directory paired with its container name.
/// </summary>
public sealed record StoredCertificate(string Container, X509Certificate2 Certificate);
