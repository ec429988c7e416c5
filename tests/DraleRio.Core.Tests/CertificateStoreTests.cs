/*
 * The managed certificate folder: saving and reading back a certificate, both file forms, files
 * that are not certificates and container names that are refused.
 */
namespace DraleRio.Core.Tests;

/// <summary>
/// Checks the certificate folder store against a temporary directory that each test disposes.
/// Certificates go in through Save or as .cer files written straight into the folder. They come
/// back through ListContainers, List, Load, Find, Info, DerBytes and DisplayName. ListContainers
/// names every .cer file in sorted order, while List keeps only those that parse as DER or PEM.
/// Blank container names throw ArgumentException.
/// </summary>
public class CertificateStoreTests
{
    [Fact]
    public void SavedCertificateIsListedLoadedDescribedAndDeleted()
    {
        using var dir = new TempDir();
        var store = new CertificateStore(Path.Combine(dir.Path, "certs"));
        using var cert = TestCerts.SelfSigned("CN=Ana Pop, SERIALNUMBER=PNORO-123");

        store.Save("ana", cert.RawData);

        Assert.Equal(["ana"], store.ListContainers());
        Assert.Equal(cert.Thumbprint, store.Load("ana")!.Thumbprint);
        Assert.Equal(cert.RawData, store.Find("ana")!.Certificate.RawData);
        var info = store.Info("ana")!;
        Assert.Equal("Ana Pop", info.CommonName);
        // The expected size comes from the key that TestCerts.SelfSigned makes.
        Assert.Equal(2048, info.KeySizeBits);
        // The fingerprint is the SHA-256 of the DER bytes in upper-case hex, the form
        // Convert.ToHexString gives.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData)), info.Sha256FingerprintHex);
        Assert.Equal("Ana Pop", store.DisplayName("ana"));
        // For an unknown container, DisplayName falls back to the container name itself.
        Assert.Equal("missing", store.DisplayName("missing"));

        store.Delete("ana");
        Assert.Empty(store.ListContainers());
        Assert.Null(store.Load("ana"));

        // Names with dots keep them: each is listed as saved, loads its own certificate and is
        // deleted under its listed name.
        using var other = TestCerts.SelfSigned("CN=Ana M. Ionescu");
        store.Save("EXEMPLU S.R.L.", cert.RawData);
        store.Save("Ana M. Popescu", cert.RawData);
        store.Save("Ana M. Ionescu", other.RawData);
        // Listing is sorted by name, not by save order: saved as E, P, I, listed as I, P, E.
        Assert.Equal(["Ana M. Ionescu", "Ana M. Popescu", "EXEMPLU S.R.L."], store.ListContainers());
        Assert.Equal(store.ListContainers(), store.List().Select(c => c.Container));
        Assert.Equal(cert.Thumbprint, store.Load("Ana M. Popescu")!.Thumbprint);
        Assert.Equal(other.Thumbprint, store.Load("Ana M. Ionescu")!.Thumbprint);
        store.Delete("EXEMPLU S.R.L.");
        // DeleteAll removes the two dotted names still left after the single delete.
        store.DeleteAll();
        Assert.Empty(store.ListContainers());
    }

    [Fact]
    public void DerAndPemFilesLoadAndOtherFilesAreSkipped()
    {
        using var dir = new TempDir();
        var store = new CertificateStore(dir.Path);
        using var cert = TestCerts.SelfSigned("CN=Der");
        File.WriteAllBytes(Path.Combine(dir.Path, "der.cer"), cert.RawData);
        File.WriteAllText(Path.Combine(dir.Path, "pem.cer"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir.Path, "junk.cer"), "not a certificate");
        // Three raw bytes (1, 2, 3), neither DER nor PEM text.
        File.WriteAllBytes(Path.Combine(dir.Path, "fake.cer"), Convert.FromBase64String(Convert.ToBase64String(new byte[] { 1, 2, 3 })));

        // Every file is listed by its name without the extension, but only the two that parse
        // reach List.
        Assert.Equal(["der", "fake", "junk", "pem"], store.ListContainers());
        Assert.Equal(["der", "pem"], store.List().Select(c => c.Container));
        Assert.Equal(cert.RawData, store.DerBytes("pem"));
        Assert.Null(store.Info("junk"));
    }

    [Fact]
    public void EmptyContainerNameIsRefused()
    {
        using var dir = new TempDir();
        var store = new CertificateStore(dir.Path);
        // A name of only spaces counts as empty.
        Assert.Throws<ArgumentException>(() => store.Save("  ", new byte[] { 0x30 }));
        Assert.Throws<ArgumentException>(() => store.Load(""));
    }
}
