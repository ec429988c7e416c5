/*
 * Stand-in for the NetSparkle updater: the appcast. An appcast is an RSS feed whose items carry a
 * version (sparkle:version), a display version, a release-notes link and an enclosure with the
 * installer's URL and Ed25519 signature. XMLAppCastGenerator reads and writes that feed, and
 * AppCastHelper downloads it.
 */
using System.Xml.Linq;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    /// <summary>One release offered by the appcast.</summary>
    public sealed class AppCastItem
    {
        public string? Title { get; set; }
        public string? Version { get; set; }
        public string? ShortVersion { get; set; }
        public string? ReleaseNotesLink { get; set; }
        public string? DownloadLink { get; set; }
        public string? DownloadSignature { get; set; }
        public long DownloadLength { get; set; }
        public bool IsCriticalUpdate { get; set; }
    }

    /// <summary>The releases of an appcast, in feed order.</summary>
    public sealed class AppCast
    {
        public string? Title { get; set; }
        public List<AppCastItem> Items { get; set; } = new();
    }

    /// <summary>Downloads the appcast text.</summary>
    public sealed class AppCastHelper(HttpClient http, string appcastUrl)
    {
        public string AppcastUrl { get; } = appcastUrl;

        /// <summary>
        /// This stub only downloads the feed text and checks no signature on it, while NetSparkle's
        /// helper also verifies the appcast against its signature before handing it on.
        /// </summary>
        public async Task<string> DownloadAppCast() => await http.GetStringAsync(AppcastUrl).ConfigureAwait(false);
    }
}

namespace NetSparkleUpdater.AppCastHandlers
{
    /// <summary>Reads and writes the RSS form of an appcast.</summary>
    public sealed class XMLAppCastGenerator(ILogger? logger = null) : IAppCastGenerator
    {
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        public AppCast DeserializeAppCast(string appCastString)
        {
            var doc = XDocument.Parse(appCastString);
            var channel = doc.Root?.Element("channel");
            var appCast = new AppCast { Title = channel?.Element("title")?.Value };
            foreach (var item in channel?.Elements("item") ?? [])
            {
                var enclosure = item.Element("enclosure");
                appCast.Items.Add(new AppCastItem
                {
                    Title = item.Element("title")?.Value,
                    Version = item.Element(Sparkle + "version")?.Value ?? enclosure?.Attribute(Sparkle + "version")?.Value,
                    ShortVersion = item.Element(Sparkle + "shortVersionString")?.Value
                                   ?? enclosure?.Attribute(Sparkle + "shortVersionString")?.Value,
                    ReleaseNotesLink = item.Element(Sparkle + "releaseNotesLink")?.Value,
                    DownloadLink = enclosure?.Attribute("url")?.Value,
                    DownloadSignature = enclosure?.Attribute(Sparkle + "edSignature")?.Value,
                    DownloadLength = long.TryParse(enclosure?.Attribute("length")?.Value, out var length) ? length : 0,
                    IsCriticalUpdate = item.Element(Sparkle + "criticalUpdate") is not null,
                });
            }
            logger?.PrintMessage("Appcast read: {0} item(s)", appCast.Items.Count);
            return appCast;
        }

        public Task<AppCast> DeserializeAppCastAsync(string appCastString) => Task.FromResult(DeserializeAppCast(appCastString));

        public AppCast DeserializeAppCastFromFile(string filePath) => DeserializeAppCast(File.ReadAllText(filePath));

        public async Task<AppCast> DeserializeAppCastFromFileAsync(string filePath)
            => DeserializeAppCast(await File.ReadAllTextAsync(filePath).ConfigureAwait(false));

        public string SerializeAppCast(AppCast appCast)
        {
            var channel = new XElement("channel", new XElement("title", appCast.Title ?? ""));
            foreach (var item in appCast.Items)
            {
                var enclosure = new XElement("enclosure",
                    new XAttribute("url", item.DownloadLink ?? ""),
                    new XAttribute("length", item.DownloadLength),
                    new XAttribute("type", "application/octet-stream"));
                if (item.DownloadSignature is not null) enclosure.Add(new XAttribute(Sparkle + "edSignature", item.DownloadSignature));
                var element = new XElement("item",
                    new XElement("title", item.Title ?? ""),
                    new XElement(Sparkle + "version", item.Version ?? ""));
                if (item.ShortVersion is not null) element.Add(new XElement(Sparkle + "shortVersionString", item.ShortVersion));
                if (item.ReleaseNotesLink is not null) element.Add(new XElement(Sparkle + "releaseNotesLink", item.ReleaseNotesLink));
                if (item.IsCriticalUpdate) element.Add(new XElement(Sparkle + "criticalUpdate"));
                element.Add(enclosure);
                channel.Add(element);
            }
            var rss = new XElement("rss", new XAttribute("version", "2.0"),
                new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle.NamespaceName), channel);
            return new XDocument(new XDeclaration("1.0", "utf-8", null), rss).ToString();
        }

        public Task<string> SerializeAppCastAsync(AppCast appCast) => Task.FromResult(SerializeAppCast(appCast));

        public void SerializeAppCastToFile(AppCast appCast, string outputPath) => File.WriteAllText(outputPath, SerializeAppCast(appCast));

        public Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath)
            => File.WriteAllTextAsync(outputPath, SerializeAppCast(appCast));
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    using NetSparkleUpdater.Enums;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Signers;

    /// <summary>Checks downloads against Ed25519 signatures (base64) with a base64 public key.</summary>
    public sealed class Ed25519Checker : ISignatureVerifier
    {
        private readonly Ed25519PublicKeyParameters? _key;

        /// <param name="mode">Strict checks every download; Unsafe accepts all.</param>
        /// <param name="publicKey">The base64 public key; when null it is read from <paramref name="publicKeyFile"/>.</param>
        /// <param name="publicKeyFile">A file holding the base64 public key.</param>
        /// <param name="readFileBeingVerifiedInChunks">Accepted for the caller's form; the data is checked whole.</param>
        /// <param name="chunkSize">Accepted for the caller's form.</param>
        public Ed25519Checker(SecurityMode mode, string? publicKey, string publicKeyFile,
                              bool readFileBeingVerifiedInChunks, int chunkSize)
        {
            SecurityMode = mode;
            publicKey ??= File.Exists(publicKeyFile) ? File.ReadAllText(publicKeyFile).Trim() : null;
            if (!string.IsNullOrEmpty(publicKey))
                _key = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey), 0);
        }

        public SecurityMode SecurityMode { get; }

        /// <summary>
        /// This stub answers with a bool (true for a valid signature or Unsafe mode), while
        /// NetSparkle's verifier returns a ValidationResult that can also say a download went
        /// unchecked.
        /// </summary>
        public bool VerifySignature(string? signature, byte[] data)
        {
            if (SecurityMode == SecurityMode.Unsafe) return true;
            // With no key, every mode but Unsafe rejects the download here, including
            // UseIfPossible, which in NetSparkle lets a download through unchecked when no key is
            // set.
            if (_key is null || string.IsNullOrEmpty(signature)) return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(signature); }
            catch (FormatException) { return false; }
            var verifier = new Ed25519Signer();
            verifier.Init(false, _key);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(sig);
        }
    }
}
